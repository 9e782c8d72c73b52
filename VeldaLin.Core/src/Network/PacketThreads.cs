/*
 * The packet threads of one account (IAccountContext.StartPacketThreads). The sender takes frames
 * from sendQueue, enciphers a copy of each body (LoginCrypt or GameCrypt by the frame's stage; the
 * queued frame stays plain for the packet viewer) and writes it to binWriter. The reader reads
 * frames from binReader, or from the transport with shared network workers, deciphers them by the
 * current stage, publishes DebugPacketCaptured and hands them to PacketParser. It reads only when
 * data is there, so a quiet server is no drop, and a read that fails while the login socket gives
 * way to the game socket (a held transport, a replaced reader) is no drop either; any other end of
 * the stream is reported to Connect as a logout. The third thread drains the account's bot-to-bot
 * mailbox into BRParser. Stop lets all three end by themselves; it may be called from one of them.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using VeldaLin.Core.Threads;
using VeldaLin.Events;

namespace VeldaLin.Network
{
    public sealed class PacketThreads
    {
        private readonly IAccountContext _context;
        private readonly BroadcastMailbox _mailbox;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public PacketThreads(IAccountContext context, BroadcastMailbox mailbox)
        {
            _context = context;
            _mailbox = mailbox;
        }

        public bool IsStopped => _stop.IsCancellationRequested;

        public void Start()
        {
            StartThread(SendLoop, "Sender");
            StartThread(ReadLoop, "Reader");
            if (_mailbox != null)
                StartThread(DrainMailbox, "BotMailbox");
        }

        public void Stop()
        {
            _stop.Cancel();
        }

        private void StartThread(Action loop, string name)
        {
            string scope = _context.UniqueId;
            new Thread(BackgroundWork.Guard(() =>
            {
                using (Logger.BeginAccountScope(scope))
                    loop();
            }, name, (ex, thread) => Logger.Error(thread + ": " + ex)))
            {
                IsBackground = true,
                Name = name + " " + _context.LoginName
            }.Start();
        }

        private void SendLoop()
        {
            CancellationToken stop = _stop.Token;
            while (true)
            {
                Packet packet = _context.sendQueue.Take(stop);
                if (packet == null)
                    return;
                BinaryWriter writer = _context.binWriter;
                if (writer == null || packet.Data == null || packet.Data.Length < 3)
                {
                    Logger.Debug("[SEND] Packet dropped: no connection.");
                    continue;
                }

                byte[] frame = (byte[])packet.Data.Clone();
                try
                {
                    if (packet.IsLoginServerPacket ?? _context.IsLoginServerStage)
                        _context.LoginCrypt?.Encrypt(frame, 2, frame.Length - 2);
                    else
                        _context.GameCrypt?.Encrypt(frame, 2, frame.Length - 2);
                    writer.Write(frame);
                    writer.Flush();
                    _context.TotalBytesSent += frame.Length;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is ArgumentException)
                {
                    // A broken socket is the reader's to report.
                    Logger.Debug("[SEND] Packet 0x" + frame[2].ToString("X2") + " not sent: " + ex.Message);
                }
            }
        }

        private void ReadLoop()
        {
            CancellationToken stop = _stop.Token;
            while (!stop.IsCancellationRequested)
            {
                BinaryReader reader = _context.binReader;
                SocketPacketTransport transport = _context.Transport;
                bool loginStage = _context.IsLoginServerStage;
                // A reset stops the threads before the next connect attaches its socket, so a
                // stopped reader never reads the new one.
                if (stop.IsCancellationRequested)
                    return;
                byte[] frame;
                try
                {
                    if (reader != null)
                        frame = SocketPacketTransport.WaitForData(reader, SocketPacketTransport.PollMilliseconds) ? SocketPacketTransport.ReadFrame(reader) : null;
                    else if (ThreadManager.SharedNetworkWorkers && transport != null)
                        frame = transport.ReadFrame();
                    else
                    {
                        stop.WaitHandle.WaitOne(50);
                        continue;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException || ex is InvalidDataException)
                {
                    if (stop.IsCancellationRequested)
                        return;
                    if ((transport != null && transport.IsHeld) || (reader != null && !ReferenceEquals(reader, _context.binReader))
                        || (loginStage && !_context.IsLoginServerStage))
                    {
                        // The login socket was closed for the game socket: wait for the new one.
                        stop.WaitHandle.WaitOne(20);
                        continue;
                    }
                    string reason = ex is EndOfStreamException ? "Conexao encerrada pelo servidor." : ex.Message;
                    if (_context.Connection is Connect connect)
                        connect.OnLogout(reason);
                    else
                        _context.Connection?.OnLogout();
                    return;
                }

                if (frame != null)
                    Handle(frame);
            }
        }

        private void Handle(byte[] frame)
        {
            // Read after the frame: the stage turns to game before the game socket is read.
            bool loginStage = _context.IsLoginServerStage;
            try
            {
                if (loginStage)
                    _context.LoginCrypt?.Decrypt(frame, 2, frame.Length - 2);
                else
                    _context.GameCrypt?.Decrypt(frame, 2, frame.Length - 2);
            }
            catch (ArgumentException ex)
            {
                Logger.Warning("[RECV] Broken packet dropped: " + ex.Message);
                return;
            }
            _context.TotalBytesReceived += frame.Length;
            if (frame.Length < 3)
                return;

            if (_context.EventBus?.HasSubscribers<DebugPacketCaptured>() ?? false)
                _context.EventBus.Publish(new DebugPacketCaptured(Packet.Create((byte[])frame.Clone(), true, loginStage)));
            PacketParser.Parse(frame, _context, loginStage);
        }

        private void DrainMailbox()
        {
            CancellationToken stop = _stop.Token;
            WaitHandle[] handles = { _mailbox.Available, stop.WaitHandle };
            while (WaitHandle.WaitAny(handles) == 0 && !stop.IsCancellationRequested && !_context.IsDisposed)
            {
                while (_mailbox.TryDequeue(out byte[] frame))
                    BRParser.Parse(frame, _context);
            }
        }
    }
}
