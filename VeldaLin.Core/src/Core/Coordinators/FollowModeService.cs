/*
 * Follow mode of an account: the character it follows and its follow timer. Start names the
 * leader and starts timerFollow, Stop forgets the leader and stops the timer; with announce, the
 * change is shown in the account's chat. The movement that would run on the timer is not part of
 * Core.
 */
using System.Collections.Concurrent;
using VeldaLin.Events;

namespace VeldaLin.Core.Coordinators
{
    public static class FollowModeService
    {
        private static readonly ConcurrentDictionary<string, string> Leaders = new ConcurrentDictionary<string, string>();

        /// <summary>The name the account follows, or null.</summary>
        public static string GetLeader(IAccountContext context)
        {
            return Leaders.TryGetValue(context.UniqueId, out string leader) ? leader : null;
        }

        public static void Start(IAccountContext context, string leader, bool announce)
        {
            Leaders[context.UniqueId] = leader;
            context.timerFollow?.Start();
            if (announce)
                context.EventBus?.Publish(new ChatMessageReceived("Seguindo " + leader + "."));
        }

        public static void Stop(IAccountContext context, bool announce)
        {
            bool wasFollowing = Leaders.TryRemove(context.UniqueId, out _);
            context.timerFollow?.Stop();
            if (announce && wasFollowing)
                context.EventBus?.Publish(new ChatMessageReceived("Seguir desativado."));
        }
    }
}
