/*
 * Turns login prompts that would need a person into failures. Attach subscribes to
 * server-selection, character-selection and character-creation events on an account's event bus.
 * Each event logs an error, publishes a non-retryable LoginRejected and logs the account out.
 * Disposing the returned token removes all three subscriptions.
 */
using VeldaLin.Enums;
using VeldaLin.Events;
using System;
using System.Collections.Generic;

namespace VeldaLin
{
    public static class UnattendedLogin
    {
        /// <summary>
        /// Bundles the three subscriptions so one Dispose undoes them all, in subscription order.
        /// </summary>
        private sealed class DisposableToken : IDisposable
        {
            private readonly List<IDisposable> _tokens;

            public DisposableToken(params IDisposable[] tokens)
            {
                _tokens = new List<IDisposable>(tokens);
            }

            public void Dispose()
            {
                foreach (IDisposable token in _tokens)
                {
                    token.Dispose();
                }
                // Clearing the list makes a repeated Dispose a no-op.
                _tokens.Clear();
            }
        }

        public static IDisposable Attach(AccountRuntime account)
        {
            if (account == null)
            {
                throw new ArgumentNullException("account");
            }
            return new DisposableToken(account.EventBus.Subscribe<ServerSelectionRequested>(delegate
            {
                Fail(account, LoginFailureKind.ServerSelectionRequired, "server selection requested unexpectedly");
            }), account.EventBus.Subscribe<CharacterSelectionReceived>(delegate
            {
                Fail(account, LoginFailureKind.CharacterSelectionRequired, "character selection requested unexpectedly");
            }), account.EventBus.Subscribe<CharacterCreationRequested>(delegate
            {
                Fail(account, LoginFailureKind.NoCharacter, "no existing character; auto-roll is not implemented");
            }));
        }

        private static void Fail(AccountRuntime account, LoginFailureKind failure, string reason)
        {
            Logger.Error(account.LoginName + ": " + reason, "C#addon", "Login", 22);
            // The rejection is published on the calling thread before any logout runs.
            account.EventBus.Publish(new LoginRejected(failure, reason, false));
            // With no UI thread the logout runs at once, on the calling thread.
            if (account.UiThread == null)
            {
                account.Logout();
                return;
            }
            account.UiThread.Post(delegate
            {
                // The account may be disposed between posting and running, so the posted logout is
                // skipped then.
                if (!account.IsDisposed)
                {
                    account.Logout();
                }
            });
        }
    }
}
