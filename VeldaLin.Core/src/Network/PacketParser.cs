/*
 * Dispatches a deciphered frame from the login or game server on its stage and opcode (Data[2])
 * to the handler of that packet; opcodes of the other stage and unknown ones are ignored and a
 * handler's exception is logged. Reject is the refusal path the handlers share.
 */
using System;
using VeldaLin.Enums;
using VeldaLin.Events;
using VeldaLin.Network.Packets.Game;
using VeldaLin.Network.Packets.Login;

namespace VeldaLin.Network
{
    public static class PacketParser
    {
        public static void Parse(byte[] frame, IAccountContext context, bool loginStage)
        {
            try
            {
                if (loginStage)
                    ParseLogin(frame, context);
                else
                    ParseGame(frame, context);
            }
            catch (Exception e)
            {
                Logger.Error("Packet 0x" + frame[2].ToString("X2") + ": " + e.Message + Environment.NewLine + e.StackTrace);
            }
        }

        /// <summary>
        /// A refusal of the server: LoginRejected, then the session ends. Wrong credentials or a
        /// refused name do not get better by trying again, so they stop the reconnect.
        /// </summary>
        internal static void Reject(IAccountContext context, string what, int reason)
        {
            bool retryable = reason != Opcodes.ReasonWrongCredentials && reason != Opcodes.ReasonNameRefused;
            string text = what + " recusado (" + reason + ").";
            context.EventBus?.Publish(new LoginRejected(LoginFailureKind.Rejected, text, retryable));
            ((Connect)context.Connection).OnLoginFailure(text, retryable);
        }

        private static void ParseLogin(byte[] frame, IAccountContext context)
        {
            switch (frame[2])
            {
                case Opcodes.Init:
                    x00_Init.handle(frame, context);
                    break;
                case Opcodes.LoginFail:
                    x01_LoginFail.handle(frame, context);
                    break;
                case Opcodes.LoginOk:
                    x02_LoginOk.handle(frame, context);
                    break;
                case Opcodes.ServerList:
                    x03_ServerList.handle(frame, context);
                    break;
                case Opcodes.PlayOk:
                    x04_PlayOk.handle(frame, context);
                    break;
                case Opcodes.PlayFail:
                    x05_PlayFail.handle(frame, context);
                    break;
            }
        }

        private static void ParseGame(byte[] frame, IAccountContext context)
        {
            switch (frame[2])
            {
                case Opcodes.KeyPacket:
                    x40_KeyPacket.handle(frame, context);
                    break;
                case Opcodes.AuthLoginFail:
                    x41_AuthLoginFail.handle(frame, context);
                    break;
                case Opcodes.CharSelectInfo:
                    x42_CharSelectInfo.handle(frame, context);
                    break;
                case Opcodes.CharCreateFail:
                    x45_CharCreateFail.handle(frame, context);
                    break;
                case Opcodes.CharSelected:
                    x46_CharSelected.handle(frame, context);
                    break;
                case Opcodes.UserInfo:
                    x47_UserInfo.handle(frame, context);
                    break;
                case Opcodes.LogoutOk:
                    x48_LogoutOk.handle(frame, context);
                    break;
                case Opcodes.FriendInvite:
                    x49_FriendInvite.handle(frame, context);
                    break;
                case Opcodes.ItemAuctionInfo:
                    x4A_ItemAuctionInfo.handle(frame, context);
                    break;
            }
        }
    }
}
