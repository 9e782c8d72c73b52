/*
 * Tells the user something outside the program's windows. WpfNotificationService shows it as a
 * tray balloon while the main window is minimized.
 */
namespace VeldaLin.Platform
{
    public interface INotificationService
    {
        void Notify(string title, string message);
    }
}
