/*
 * Published on an account's bus when its session is reset and every object on its map is dropped.
 */
using VeldaLin.Platform;

namespace VeldaLin.Events
{
    public sealed class MapObjectsCleared : IAppEvent
    {
    }
}
