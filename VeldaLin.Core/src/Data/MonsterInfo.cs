/*
 * Holds monster data and turns its raw skill list into skill records on first use. Skills parses
 * SkillList under a lock the first time it is read and keeps the result. Each id and level pair is
 * looked up through EntityDataProvider.GetSkillInfo, and only pairs with an icon name are kept.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using VeldaLin.Entities;

namespace VeldaLin.Data
{
    public sealed class MonsterSkillInfo
    {
        public int Id { get; set; }
        public int Level { get; set; }
        public string Name { get; set; }
        public string IconName { get; set; }
        public string Description { get; set; }
    }

    public sealed class MonsterInfo
    {
        private readonly object sync = new object();
        private IReadOnlyList<MonsterSkillInfo> skills;

        public int Id { get; set; }
        public int Level { get; set; }
        public string Name { get; set; }
        public bool IsAggressive { get; set; }

        /// <summary>
        /// Raw skill list string, for example "4032:7;4016:6".
        /// </summary>
        public string SkillList { get; set; }

        public IReadOnlyList<MonsterSkillInfo> Skills
        {
            get
            {
                lock (sync)
                {
                    // Parsed only once, so changes to SkillList after the first read are not
                    // reflected. An empty result is a non-null list, so it is cached too.
                    return skills ?? (skills = ParseSkills(SkillList));
                }
            }
        }

        private static IReadOnlyList<MonsterSkillInfo> ParseSkills(string source)
        {
            List<MonsterSkillInfo> result = new List<MonsterSkillInfo>();
            if (string.IsNullOrWhiteSpace(source))
            {
                return result;
            }

            HashSet<long> used = new HashSet<long>();
            string[] entries = source.Split(new[] { ';' },
                StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                string[] idLevel = entry.Split(':');
                int skillId, skillLevel;
                // Each entry must be exactly "id:level" in plain digits. NumberStyles.None rejects
                // signs, spaces and other characters, and bad entries are skipped without error.
                if (idLevel.Length != 2
                    || !int.TryParse(idLevel[0], NumberStyles.None,
                        CultureInfo.InvariantCulture, out skillId)
                    || !int.TryParse(idLevel[1], NumberStyles.None,
                        CultureInfo.InvariantCulture, out skillLevel))
                {
                    continue;
                }

                // For example, "4032:7" packs to 4032 * 65536 + 7 = 264,241,159. The packed value
                // detects repeated pairs, which are skipped, and is the key passed to the lookup.
                long packedId = (long)skillId * 65536L + skillLevel;
                if (!used.Add(packedId))
                {
                    continue;
                }

                string[] info = EntityDataProvider.GetSkillInfo?.Invoke((ulong)packedId);
                // A missing delegate, an array shorter than 6 or a blank icon name drops the
                // skill. Index 4 is the name, 5 the icon, and 6 an optional description.
                if (info == null || info.Length < 6 || string.IsNullOrWhiteSpace(info[5]))
                {
                    continue;
                }

                result.Add(new MonsterSkillInfo
                {
                    Id = skillId,
                    Level = skillLevel,
                    Name = info[4],
                    IconName = info[5],
                    Description = info.Length > 6 ? info[6] : string.Empty
                });
            }

            return result;
        }
    }
}
