/*
 * The phases of ElementalMiniGame. Idle is the default: a game that has not been started.
 */
namespace VeldaLin.Games
{
    public enum MiniGamePhase
    {
        Idle,
        Ready,
        Start,
        Playing,
        Resolving,
        LevelUp,
        NoMoreMoves,
        TimeOut,
        GameOver
    }
}
