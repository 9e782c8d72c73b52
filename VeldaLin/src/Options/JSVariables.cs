/*
 * Describes the script variables page under SCRIPTS, with a title that differs from its name.
 */
using System.Linq;

namespace VeldaLin.Options
{
    public class JSVariables : SettingsTemplate
    {
        public override string Category => "SCRIPTS";
        public override string Name => "Script Variables";
        public override string Title => "Global JS Variables";
        public override string Description => "Define global variables accessible from scripts.";
    }
}
