/*
 * The account's scripts as Core reaches them (OptionModel.ScriptsList): notify tells every script
 * of a session event by name ("OnEnter", "OnLogout"), with its arguments.
 */
namespace VeldaLin.JavaScript
{
    public interface IScriptsCollection
    {
        void notify(string name);
        void notify(string name, object[] args);
    }
}
