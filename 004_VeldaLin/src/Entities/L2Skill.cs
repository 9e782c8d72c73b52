/*
 * A skill of the account's character.
 */
namespace VeldaLin.Entities
{
    public class L2Skill : L2Entity
    {
    }
}
