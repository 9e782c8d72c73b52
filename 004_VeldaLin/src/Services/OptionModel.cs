/*
 * The account's options as Core reads them. The program's Option derives from it and adds the
 * editor state, the automation lists and the loading and saving of the account config. The login
 * name and password are the account's credentials as the config holds them.
 */
namespace VeldaLin.Services
{
    public abstract class OptionModel
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
    }
}
