/*
 * The account's settings for one kind of monster, found by its name on the settings pages.
 */
namespace VeldaLin.Entities
{
    public class L2MobSettings
    {
        public string Name { get; set; }
    }
}
