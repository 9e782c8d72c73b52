/*
 * An item the bot uses by itself (a potion, for one). IsRunning is set while its use cycle runs;
 * the automation that uses items sets it, and a stop clears it.
 */
namespace VeldaLin.Queues
{
    public class AutoItem
    {
        public bool IsRunning { get; set; }
    }
}
