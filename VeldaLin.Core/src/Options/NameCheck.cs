/*
 * A character name in an option list with its check box, such as the names an account invites to
 * its party when it enters the world.
 */
namespace VeldaLin.Options
{
    public class NameCheck
    {
        public string Name { get; set; }
        public bool IsSelected { get; set; }
    }
}
