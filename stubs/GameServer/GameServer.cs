/*
 * Stand-in for the game's login server and game server, which the program reaches over the
 * network and are not in this source. It listens on 127.0.0.1 only (ports from the caller,
 * 0 for any free port; LoginPort and GamePort tell the bound ones), keeps accounts and characters
 * in memory and answers the client's own login sequence as VeldaLin.Network.Opcodes describes it,
 * nothing more: a wrong password is refused, NewCharacter/CharacterCreate add a character and
 * answer with the new list, and the in-world requests are only recorded. Every connection keeps
 * the bodies it received (Connections, WaitForPacket); a test can also Send a packet to a client
 * or Drop its connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using VeldaLin.Network;

namespace VeldaLin.Stubs
{
    /// <summary>
    /// Two threads accept sockets on loopback, one per listener, and each accepted connection gets
    /// its own thread. A login connection is first sent Init with a fresh session key, then handles
    /// RequestAuthLogin, RequestServerList and RequestServerLogin; the last of these stores a play
    /// key for the user. A game connection sends ProtocolVersion, then AuthLogin with that play
    /// key, which is used up whether or not it matches, and until that login succeeds its other
    /// requests get no answer. One lock, _sync, guards the passwords, characters, play keys and
    /// connection list, and WaitForPacket waits on that same lock. AddAccount must run before a
    /// client logs in, because an unknown user is refused.
    /// </summary>
    public sealed class GameServer : IDisposable
    {
        public const int ServerId = 1;

        private readonly object _sync = new object();
        private readonly TcpListener _login;
        private readonly TcpListener _game;
        private readonly byte[] _initialLoginKey;
        private readonly Dictionary<string, string> _passwords = new Dictionary<string, string>();
        private readonly Dictionary<string, List<StubCharacter>> _characters = new Dictionary<string, List<StubCharacter>>();
        private readonly Dictionary<string, int> _playKeys = new Dictionary<string, int>();
        private readonly List<StubConnection> _connections = new List<StubConnection>();
        private int _nextObjectId = 0x10000000;

        /// <param name="initialLoginKey">The key Init is enciphered with; null for the Custom preset's.</param>
        public GameServer(int loginPort = 0, int gamePort = 0, byte[] initialLoginKey = null)
        {
            _initialLoginKey = initialLoginKey ?? ServerConnectionPreset.Custom.GetInitialLoginKey();
            _login = Listen(loginPort, false);
            _game = Listen(gamePort, true);
        }

        public int LoginPort => ((IPEndPoint)_login.LocalEndpoint).Port;

        public int GamePort => ((IPEndPoint)_game.LocalEndpoint).Port;

        /// <summary>Every connection accepted so far, login and game, in order.</summary>
        public IReadOnlyList<StubConnection> Connections
        {
            get { lock (_sync) { return _connections.ToList(); } }
        }

        public void AddAccount(string user, string password, params string[] characterNames)
        {
            lock (_sync)
            {
                _passwords[user] = password;
                _characters[user] = new List<StubCharacter>();
                foreach (string name in characterNames)
                {
                    AddCharacter(user, name, 0, 0, 0);
                }
            }
        }

        public IReadOnlyList<StubCharacter> GetCharacters(string user)
        {
            lock (_sync)
            {
                return _characters.TryGetValue(user, out List<StubCharacter> list) ? list.ToList() : new List<StubCharacter>();
            }
        }

        /// <summary>The first body with this opcode any connection received, waiting up to timeout; null if none came.</summary>
        public byte[] WaitForPacket(byte opcode, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            lock (_sync)
            {
                while (true)
                {
                    byte[] body = _connections.SelectMany(c => c.Received).FirstOrDefault(b => b[0] == opcode);
                    TimeSpan left = end - DateTime.UtcNow;
                    if (body != null || left <= TimeSpan.Zero)
                    {
                        return body;
                    }
                    Monitor.Wait(_sync, left);
                }
            }
        }

        public void Dispose()
        {
            _login.Stop();
            _game.Stop();
            foreach (StubConnection connection in Connections)
            {
                connection.Drop();
            }
        }

        private TcpListener Listen(int port, bool isGame)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(() => Accept(listener, isGame)) { IsBackground = true, Name = isGame ? "StubGameServer" : "StubLoginServer" };
            accept.Start();
            return listener;
        }

        private void Accept(TcpListener listener, bool isGame)
        {
            try
            {
                while (true)
                {
                    StubConnection connection = new StubConnection(_sync, listener.AcceptSocket(), isGame, _initialLoginKey);
                    lock (_sync)
                    {
                        _connections.Add(connection);
                    }
                    new Thread(() => Serve(connection)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped by Dispose.
            }
        }

        private void Serve(StubConnection connection)
        {
            if (!connection.IsGame)
            {
                // The login server speaks first; everything after Init uses the session key.
                byte[] sessionKey = RandomNumberGenerator.GetBytes(16);
                try
                {
                    connection.Send(new PacketWriter(Opcodes.Init).WriteB(sessionKey).ToArray());
                }
                catch (Exception)
                {
                    connection.Drop();
                    return;
                }
                connection.LoginCrypt.SetKey(sessionKey);
            }
            connection.Run(connection.IsGame ? HandleGame : HandleLogin);
        }

        private void HandleLogin(StubConnection c, byte[] body)
        {
            PacketReader r = new PacketReader(body, 1);
            switch (body[0])
            {
                case Opcodes.RequestAuthLogin:
                    string user = r.ReadS();
                    string password = r.ReadS();
                    bool known;
                    lock (_sync)
                    {
                        known = _passwords.TryGetValue(user, out string expected) && expected == password;
                    }
                    c.User = known ? user : null;
                    c.Send(known
                        ? new PacketWriter(Opcodes.LoginOk).ToArray()
                        : new PacketWriter(Opcodes.LoginFail).WriteD(Opcodes.ReasonWrongCredentials).ToArray());
                    break;
                case Opcodes.RequestServerList:
                    c.Send(c.User == null
                        ? new PacketWriter(Opcodes.LoginFail).WriteD(Opcodes.ReasonNotAuthorized).ToArray()
                        : new PacketWriter(Opcodes.ServerList).WriteC(1).WriteC(ServerId).WriteS(((IPEndPoint)_game.LocalEndpoint).Address.ToString()).WriteD(GamePort).ToArray());
                    break;
                case Opcodes.RequestServerLogin:
                    if (c.User == null || r.ReadC() != ServerId)
                    {
                        c.Send(new PacketWriter(Opcodes.PlayFail).WriteD(Opcodes.ReasonNotAuthorized).ToArray());
                        break;
                    }
                    int playKey = RandomNumberGenerator.GetInt32(1, int.MaxValue);
                    lock (_sync)
                    {
                        _playKeys[c.User] = playKey;
                    }
                    c.Send(new PacketWriter(Opcodes.PlayOk).WriteD(playKey).ToArray());
                    break;
            }
        }

        private void HandleGame(StubConnection c, byte[] body)
        {
            PacketReader r = new PacketReader(body, 1);
            if (body[0] == Opcodes.ProtocolVersion)
            {
                // KeyPacket goes out in the clear; both ends use the key from the next packet on.
                byte[] key = RandomNumberGenerator.GetBytes(16);
                c.Send(new PacketWriter(Opcodes.KeyPacket).WriteB(key).ToArray());
                c.GameCrypt.SetKey(key);
                return;
            }
            if (body[0] == Opcodes.AuthLogin)
            {
                string user = r.ReadS();
                int playKey = r.ReadD();
                lock (_sync)
                {
                    // A play key is good for one game login.
                    bool valid = _playKeys.TryGetValue(user, out int expected) && expected == playKey;
                    c.User = valid ? user : null;
                    _playKeys.Remove(user);
                }
                c.Send(c.User == null
                    ? new PacketWriter(Opcodes.AuthLoginFail).WriteD(Opcodes.ReasonNotAuthorized).ToArray()
                    : CharSelectInfo(c.User));
                return;
            }
            if (c.User == null)
            {
                return;
            }

            switch (body[0])
            {
                case Opcodes.NewCharacter:
                    c.Send(new PacketWriter(Opcodes.NewCharacterSuccess).ToArray());
                    break;
                case Opcodes.CharacterCreate:
                    string name = r.ReadS();
                    int race = r.ReadD();
                    int classId = r.ReadD();
                    int sex = r.ReadD();
                    bool created;
                    lock (_sync)
                    {
                        created = name.Trim().Length > 0 && name.Length <= 16
                            && !_characters.Values.Any(list => list.Any(ch => string.Equals(ch.Name, name, StringComparison.OrdinalIgnoreCase)));
                        if (created)
                        {
                            AddCharacter(c.User, name, race, classId, sex);
                        }
                    }
                    if (!created)
                    {
                        c.Send(new PacketWriter(Opcodes.CharCreateFail).WriteD(Opcodes.ReasonNameRefused).ToArray());
                        break;
                    }
                    c.Send(new PacketWriter(Opcodes.CharCreateOk).ToArray());
                    c.Send(CharSelectInfo(c.User));
                    break;
                case Opcodes.CharacterSelect:
                    int slot = r.ReadD();
                    IReadOnlyList<StubCharacter> characters = GetCharacters(c.User);
                    if (slot >= 0 && slot < characters.Count)
                    {
                        c.Selected = characters[slot];
                        c.Send(WriteCharacter(new PacketWriter(Opcodes.CharSelected), c.Selected).ToArray());
                    }
                    break;
                case Opcodes.EnterWorld:
                    if (c.Selected != null)
                    {
                        c.Send(WriteCharacter(new PacketWriter(Opcodes.UserInfo), c.Selected).ToArray());
                    }
                    break;
                case Opcodes.Logout:
                    c.Send(new PacketWriter(Opcodes.LogoutOk).ToArray());
                    break;
            }
        }

        private void AddCharacter(string user, string name, int race, int classId, int sex)
        {
            _characters[user].Add(new StubCharacter { Name = name, ObjectId = _nextObjectId++, Race = race, ClassId = classId, Sex = sex });
        }

        private byte[] CharSelectInfo(string user)
        {
            IReadOnlyList<StubCharacter> characters = GetCharacters(user);
            PacketWriter w = new PacketWriter(Opcodes.CharSelectInfo).WriteC(characters.Count);
            foreach (StubCharacter character in characters)
            {
                WriteCharacter(w, character);
            }
            return w.ToArray();
        }

        private static PacketWriter WriteCharacter(PacketWriter w, StubCharacter c)
        {
            return w.WriteS(c.Name).WriteD(c.ObjectId).WriteD(c.Race).WriteD(c.ClassId).WriteD(c.Sex).WriteD(c.Level);
        }
    }
}
