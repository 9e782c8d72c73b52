/*
 * Published on an account's bus when a login cannot go on: why, and whether trying again may help.
 */
using VeldaLin.Enums;
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class LoginRejected : IAppEvent
    {
        public LoginRejected(LoginFailureKind kind, string reason, bool retryable)
        {
            Kind = kind;
            Reason = reason;
            Retryable = retryable;
        }

        public LoginFailureKind Kind { get; }
        public string Reason { get; }
        public bool Retryable { get; }
    }
}
