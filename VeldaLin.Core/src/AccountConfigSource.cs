/*
 * Immutable pair of an optional config path and group name, both null by default.
 */
namespace VeldaLin
{
    public class AccountConfigSource
    {
        public AccountConfigSource(string configPath = null, string groupName = null)
        {
            ConfigPath = configPath;
            GroupName = groupName;
        }

        public string ConfigPath { get; }
        public string GroupName { get; }
    }
}
