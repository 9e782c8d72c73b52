/*
 * The packet debugger of one account: hosts SubDebugPackets with the account as its Context and
 * hands it, on the UI thread, every packet the account's bus reports captured (sent, received and
 * bot-to-bot). Closing the window ends the subscription and disposes the debugger.
 */
using System;
using System.Windows;
using VeldaLin.Events;
using VeldaLin.Platform;
using VeldaLin.Services;

namespace VeldaLin.Views.Dialogs
{
    public partial class WinDebug : Window
    {
        private readonly IDisposable _captured;

        public WinDebug(AccountContext context)
        {
            InitializeComponent();
            Title = "Packets - " + (context.LoginName ?? context.Title);
            packets.Context = context;
            _captured = context.EventBus.SubscribeOnUiThread<DebugPacketCaptured>(e => packets.addPacket(e.Packet));
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _captured.Dispose();
            packets.Dispose();
        }
    }
}
