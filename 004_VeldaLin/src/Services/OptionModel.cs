/*
 * The account's options as Core reads them. The program's Option derives from it and adds the
 * editor state, the automation lists and the saving of the account config. The login name and
 * password are the account's credentials as the config holds them. Load reads them, and the
 * account's group, from an account config file (the XML that Option is saved as, one element a
 * value, named as the property).
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace VeldaLin.Services
{
    public class OptionModel
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
        public string Group { get; set; }
        /// <summary>Why the last Load failed; null after a successful one.</summary>
        [XmlIgnore]
        public string LastLoadError { get; private set; }

        /// <summary>False, with the reason in LastLoadError, when the file cannot be read as a config.</summary>
        public bool Load(string path)
        {
            try
            {
                XElement root = XDocument.Load(path).Root;
                LoginName = (string)root.Element(nameof(LoginName));
                Password = (string)root.Element(nameof(Password));
                Group = (string)root.Element(nameof(Group));
                LastLoadError = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                LastLoadError = ex.Message;
                return false;
            }
        }
    }
}
