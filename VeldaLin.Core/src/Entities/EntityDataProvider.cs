/*
 * Lookups of game entity data that Core code calls and the program supplies. GetSkillInfo takes a
 * packed skill key (id * 65536 + level) and returns that skill's fields (index 4 the name, 5 the
 * icon, 6 an optional description), or null; it is null until the program sets it where it has
 * skill data.
 */
using System;

namespace VeldaLin.Entities
{
    public static class EntityDataProvider
    {
        public static Func<ulong, string[]> GetSkillInfo { get; set; }
    }
}
