/*
 * Why a login did not reach the game world. None means it did.
 */
namespace VeldaLin.Enums
{
    public enum LoginFailureKind
    {
        None,
        Network,
        MissingCredentials,
        Cancelled,
        ConnectionLost,
        Timeout,
        ServerSelectionRequired,
        CharacterSelectionRequired,
        NoCharacter
    }
}
