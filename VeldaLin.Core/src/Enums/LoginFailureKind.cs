/*
 * Why a login did not reach the game world. None means it did; Rejected is a refusal of the login
 * or game server (wrong credentials, an unauthorised step).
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
        NoCharacter,
        Rejected
    }
}
