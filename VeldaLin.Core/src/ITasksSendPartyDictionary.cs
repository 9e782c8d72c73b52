/*
 * The account's party-invite tasks as Connect sees them: Add queues a task for a name (the task
 * comes from IAccountContext.CreateThreadSendParty), Clear stops them all.
 */
namespace VeldaLin
{
    public interface ITasksSendPartyDictionary
    {
        void Add(string name, object thread);
        void Clear();
    }
}
