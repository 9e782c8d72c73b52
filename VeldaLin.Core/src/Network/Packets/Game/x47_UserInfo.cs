/*
 * UserInfo: the character as it entered the world fills User; the account is in game and Connect
 * runs its entering chores (OnEnter publishes AccountEnteredWorld).
 */
namespace VeldaLin.Network.Packets.Game
{
    public static class x47_UserInfo
    {
        public static void handle(byte[] frame, IAccountContext context)
        {
            // S name, D objectId, D race, D classId, D sex, D level
            PacketReader reader = new PacketReader(frame, 3);
            context.User.Name = reader.ReadS();
            context.User.objId = reader.ReadD();
            reader.ReadD();
            context.User.ClassId = reader.ReadD();
            reader.ReadD();
            context.User.Level = reader.ReadD();
            context.isInGame = true;
            ((Connect)context.Connection).OnEnter();
        }
    }
}
