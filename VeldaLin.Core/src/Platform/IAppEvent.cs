/*
 * Marks a class as an event that travels on an IEventBus.
 */
namespace VeldaLin.Platform
{
    public interface IAppEvent
    {
    }
}
