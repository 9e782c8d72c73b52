/*
 * The kind of a script variable: a whole number, or a location in the world (a Point3D).
 */
namespace VeldaLin.Enums
{
    public enum JsVariableTypes
    {
        Integer,
        Location
    }
}
