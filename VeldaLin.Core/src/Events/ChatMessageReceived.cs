/*
 * Published on an account's bus for a line to show in its chat: the text, its channel, who said it
 * (null for the game or the program) and a colour name (null for the channel's own).
 */
using VeldaLin.Enums;
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class ChatMessageReceived : IAppEvent
    {
        public ChatMessageReceived(string text, L2ChatTypes type = L2ChatTypes.General, string sender = null, string colour = null)
        {
            Text = text;
            Type = type;
            Sender = sender;
            Colour = colour;
        }

        public string Text { get; }
        public L2ChatTypes Type { get; }
        public string Sender { get; }
        public string Colour { get; }
    }
}
