/*
 * Keys of the game data lookups: a skill is found by its id and level packed into one number
 * (id * 65536 + level), as EntityDataProvider.GetSkillInfo takes it.
 */
namespace VeldaLin.Data
{
    public static class CustomDataSchema
    {
        public static ulong MakeSkillKey(int id, int level)
        {
            return (ulong)id * 65536UL + (ulong)level;
        }
    }
}
