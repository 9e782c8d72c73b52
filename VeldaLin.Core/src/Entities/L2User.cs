/*
 * The account's own character as the game server describes it: identity, stats, position and
 * state. UserInfo fills it when the character enters the world; Connect zeroes it when the session
 * ends (IsReady stays true then).
 */
using VeldaLin.Enums;

namespace VeldaLin.Entities
{
    /// <summary>
    /// Only properties, with no logic of its own: every value is whatever a caller last assigned,
    /// and a new instance starts with every number at zero, every flag false except IsReady, and
    /// every reference null except the two lists.
    /// </summary>
    public class L2User
    {
        public int objId { get; set; }
        public string Name { get; set; }
        public string Title { get; set; }
        public int Level { get; set; }
        public int ClassId { get; set; }
        public string ClassName { get; set; }

        public int HP { get; set; }
        public int MaxHP { get; set; }
        public int MP { get; set; }
        public int MaxMP { get; set; }
        public int CP { get; set; }
        public int MaxCP { get; set; }
        /// <summary>
        /// Exp and SP are long, so they can hold values above 2,147,483,647, which the int counters
        /// here cannot.
        /// </summary>
        public long Exp { get; set; }
        public long SP { get; set; }
        public int Load { get; set; }
        public int MaxLoad { get; set; }

        public int PAtk { get; set; }
        public int MAtk { get; set; }
        public int PDef { get; set; }
        public int MDef { get; set; }
        public int PAtkSpd { get; set; }
        public int MAtkSpd { get; set; }
        public int EvasionRate { get; set; }
        public int Accuracy { get; set; }
        public int Crit { get; set; }
        public int RunSpeed { get; set; }
        public int WalkSpeed { get; set; }

        public int STR { get; set; }
        public int DEX { get; set; }
        public int CON { get; set; }
        public int INT { get; set; }
        public int WIT { get; set; }
        public int MEN { get; set; }
        /// <summary>
        /// The henna bonuses are kept apart from the base values above; nothing here adds the two
        /// together.
        /// </summary>
        public int HennaSTR { get; set; }
        public int HennaDEX { get; set; }
        public int HennaCON { get; set; }
        public int HennaINT { get; set; }
        public int HennaWIT { get; set; }
        public int HennaMEN { get; set; }

        public int PvPKills { get; set; }
        public int PKKills { get; set; }
        public int Karma { get; set; }
        public int Fame { get; set; }
        public int Vitality { get; set; }
        public int RecommLeft { get; set; }
        public int RecommHave { get; set; }

        public L2ElementTypes AtkElement { get; set; }
        public int AtkElementPower { get; set; }
        public int DefFire { get; set; }
        public int DefWater { get; set; }
        public int DefWind { get; set; }
        public int DefEarth { get; set; }
        public int DefHoly { get; set; }
        public int DefUnholy { get; set; }
        public L2GradeTypes ExpertiseLevel { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public bool IsDead { get; set; }
        public bool IsSitting { get; set; }
        public bool IsRunning { get; set; }
        /// <summary>
        /// Starts true on a new instance, unlike every other flag here, which starts false.
        /// </summary>
        public bool IsReady { get; set; } = true;
        public int Gauge { get; set; }
        public int MaxGauge { get; set; }

        /// <summary>
        /// Typed as plain L2Entity, not L2Pet, so SummonType and DisplayName are not reachable
        /// through it without a cast.
        /// </summary>
        public L2Entity Pet { get; set; }
        public L2Skill LastSkillUsed { get; set; }
        public bool HasKnownBuffList { get; set; }
        /// <summary>
        /// Getter-only and created with the object, so Buffs is always the same non-null list:
        /// callers change its contents but can never replace it.
        /// </summary>
        public SafeList<L2Skill> Buffs { get; } = new SafeList<L2Skill>();
        /// <summary>The character's dyes; raise OnChanged after changing it.</summary>
        public SafeList<L2Entity> DyeList { get; } = new SafeList<L2Entity>();
    }
}
