/*
 * One script of the global scripts list in settings.xml. GlobalConfig.Save merges that list script
 * by script on the id attribute, so the id is what identifies a definition.
 */
using System.Xml.Serialization;

namespace VeldaLin.GlobalScripts
{
    public class GlobalScriptDefinition
    {
        [XmlAttribute("id")]
        public string Id { get; set; }
    }
}
