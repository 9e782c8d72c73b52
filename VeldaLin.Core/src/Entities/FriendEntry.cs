/*
 * One friend of an account's character, as the friend list packets report it; immutable.
 */
namespace VeldaLin.Entities
{
    public sealed class FriendEntry
    {
        public FriendEntry(int characterId, string name, bool isOnline, int classId, int level)
        {
            CharacterId = characterId;
            Name = name;
            IsOnline = isOnline;
            ClassId = classId;
            Level = level;
        }

        public int CharacterId { get; }
        public string Name { get; }
        public bool IsOnline { get; }
        public int ClassId { get; }
        public int Level { get; }
    }
}
