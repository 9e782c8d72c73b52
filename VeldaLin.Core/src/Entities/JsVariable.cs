/*
 * A variable the account's scripts see as a global: a name, its kind and its value (the text of a
 * number, or a Point3D, or "x,y,z" text for a location).
 */
using System.Xml.Serialization;
using VeldaLin.Enums;

namespace VeldaLin.Entities
{
    [XmlInclude(typeof(Point3D))]
    public class JsVariable
    {
        public string Name { get; set; }
        public JsVariableTypes Type { get; set; }
        public object Value { get; set; }
    }
}
