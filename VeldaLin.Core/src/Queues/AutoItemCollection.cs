/*
 * The account's auto-use items (OptionModel.AutoItemsList). TryToStopAll ends every running use
 * cycle, as the session does when it ends.
 */
namespace VeldaLin.Queues
{
    public class AutoItemCollection : SafeList<AutoItem>
    {
        public void TryToStopAll()
        {
            foreach (AutoItem item in this)
                item.IsRunning = false;
        }
    }
}
