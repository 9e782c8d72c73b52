/*
 * Part of the stand-in for the game's servers (GameServer.cs): one character of an account, held
 * in memory.
 */
namespace VeldaLin.Stubs
{
    public sealed class StubCharacter
    {
        public string Name { get; set; }
        public int ObjectId { get; set; }
        public int Race { get; set; }
        public int ClassId { get; set; }
        public int Sex { get; set; }
        public int Level { get; set; } = 1;
    }
}
