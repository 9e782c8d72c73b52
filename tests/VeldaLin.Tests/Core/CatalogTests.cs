/*
 * Checks two entity-data lookups: fortress names for IDs inside and just outside the catalog, and
 * the parsing of a monster's skill list. The skill test swaps the process-wide GetSkillInfo
 * delegate for a stub that records each key, and restores it in finally so later tests see the old
 * lookup.
 */
using System.Collections.Generic;
using VeldaLin.Data;
using VeldaLin.Entities;
using Xunit;

namespace VeldaLin.Tests.Core
{
    public class CatalogTests
    {
        [Fact]
        public void FortressNamesInsideTheTableAndTheFallbackOutsideIt()
        {
            // Literals as FortressCatalog writes them: the first and last entries, the suffix and the fallback.
            Assert.Equal("\x43\x69\x6F\x6D\x65\x74\x48\x69\x6C\x6C" + "\x43\x69\x74\x79\x65\x58\x69\x43", FortressCatalog.GetName(101));
            Assert.Equal("\x44\x6F\x67\x74\x6F\x77\x6E\x31" + "\x43\x69\x74\x79\x65\x58\x69\x43", FortressCatalog.GetName(120));
            // IDs 100 and 121 sit just outside the 101 to 120 entries, so the fallback prefix is
            // joined to the bare number.
            Assert.Equal("\x43\x61\x73\x74\x6C\x65\x20" + "100", FortressCatalog.GetName(100));
            Assert.Equal("\x43\x61\x73\x74\x6C\x65\x20" + "121", FortressCatalog.GetName(121));
        }

        [Fact]
        public void MonsterSkillsAreParsedOnceThroughTheSkillLookup()
        {
            var asked = new List<ulong>();
            var previous = EntityDataProvider.GetSkillInfo;
            EntityDataProvider.GetSkillInfo = key =>
            {
                asked.Add(key);
                // Each key packs id and level as id * 65536 + level, so 4032:7 becomes 4032 *
                // 65536 + 7; any other key returns null.
                return key == 4032UL * 65536 + 7 ? new[] { "", "", "", "", "Stun", "icon_stun", "desc" }
                    : key == 4016UL * 65536 + 6 ? new[] { "", "", "", "", "NoIcon", " " } : null;
            };
            try
            {
                var monster = new MonsterInfo { SkillList = "4032:7;4016:6;4032:7;x:1;-5:2;7:8:9;1:1" };
                // Only 4032:7 survives; 4016:6 is looked up but its six-element row gives no
                // skill, and 1:1 (key 65537) gets null.
                var skill = Assert.Single(monster.Skills);
                Assert.Equal((4032, 7, "Stun", "icon_stun", "desc"), (skill.Id, skill.Level, skill.Name, skill.IconName, skill.Description));
                monster.SkillList = "1:2";
                // A new SkillList does not rebuild Skills: the same object comes back and key 1:2
                // is never asked.
                Assert.Same(skill, Assert.Single(monster.Skills));
                // The repeat and the malformed entries are never looked up.
                Assert.Equal(new[] { 4032UL * 65536 + 7, 4016UL * 65536 + 6, 65537UL }, asked);
            }
            finally
            {
                EntityDataProvider.GetSkillInfo = previous;
            }
        }
    }
}
