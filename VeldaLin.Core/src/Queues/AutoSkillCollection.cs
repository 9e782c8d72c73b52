/*
 * The account's auto-use skills (OptionModel.AutoSkillsList). UnlinkSkills drops every entry's
 * link to a skill of the session that ended, so none points into the cleared skill list.
 */
namespace VeldaLin.Queues
{
    public class AutoSkillCollection : SafeList<AutoSkill>
    {
        public void UnlinkSkills()
        {
            foreach (AutoSkill skill in this)
                skill.Skill = null;
        }
    }
}
