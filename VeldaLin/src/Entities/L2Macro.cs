/*
 * A macro of the account's character.
 */
namespace VeldaLin.Entities
{
    public class L2Macro
    {
        public int Id { get; set; }
    }
}
