/*
 * Publish/subscribe by event type. The program has one bus (App.EventBus) and each account one of
 * its own. Disposing the token that Subscribe returns ends that subscription.
 */
using System;

namespace VeldaLin.Platform
{
    public interface IEventBus
    {
        IDisposable Subscribe<T>(Action<T> handler) where T : IAppEvent;
        void Publish<T>(T appEvent) where T : IAppEvent;
        bool HasSubscribers<T>() where T : IAppEvent;
    }
}
