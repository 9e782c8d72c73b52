/*
 * Immutable login outcome: success is one shared instance with failure kind None, while each
 * failure carries a kind, a reason text and a retry flag.
 */
namespace VeldaLin
{
    public sealed class LoginResult
    {
        private static readonly LoginResult success = new LoginResult(Enums.LoginFailureKind.None, null, false);
        private readonly Enums.LoginFailureKind _failure;
        private readonly string _reason;
        private readonly bool _retryable;

        private LoginResult(Enums.LoginFailureKind failure, string reason, bool retryable)
        {
            _failure = failure;
            _reason = reason;
            _retryable = retryable;
        }

        public static LoginResult Success => success;
        public static LoginResult Failed(Enums.LoginFailureKind failure, string reason, bool retryable = false) => new LoginResult(failure, reason, retryable);
        /// <summary>
        /// Derived only from the kind, so Failed with LoginFailureKind.None also counts as
        /// succeeded.
        /// </summary>
        public bool Succeeded => Failure == Enums.LoginFailureKind.None;
        public Enums.LoginFailureKind Failure => _failure;
        public string Reason => _reason;
        public bool Retryable => _retryable;

        /// <summary>
        /// Prints either "Connected" or the kind and reason, for example "NoCharacter: no existing
        /// character; auto-roll is not implemented".
        /// </summary>
        public override string ToString() => Succeeded ? "Connected" : Failure + ": " + Reason;
    }
}
