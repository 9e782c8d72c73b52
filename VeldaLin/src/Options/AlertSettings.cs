/*
 * Describes the health alerts settings page under ALERTS, with its own title and description.
 */
namespace VeldaLin.Options
{
    public class AlertSettings : SettingsTemplate
    {
        public override string Category => "ALERTS";
        public override string Name => "Alerts";
        public override string Title => "Health Alerts";
        public override string Description => "Configure health monitoring rules and thresholds.";
    }
}
