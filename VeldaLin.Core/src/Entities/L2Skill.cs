/*
 * A skill of the account's character. IsActive is a skill that is cast (not a passive one); IsBuff,
 * BuffScope and OfferedAsSelfBuff decide which buff pickers offer it; IsSynthetic is a skill the
 * program carries out itself (ISyntheticSkills) rather than the game.
 */
using VeldaLin.Enums;

namespace VeldaLin.Entities
{
    public class L2Skill : L2Entity
    {
        public bool IsActive { get; set; }
        public bool IsBuff { get; set; }
        public SkillBuffScope BuffScope { get; set; }
        public bool OfferedAsSelfBuff { get; set; }
        public bool IsSynthetic { get; set; }
    }
}
