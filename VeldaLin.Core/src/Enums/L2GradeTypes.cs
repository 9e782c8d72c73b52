/*
 * The equipment grade a character can use without penalty, None below the first grade.
 */
namespace VeldaLin.Enums
{
    public enum L2GradeTypes
    {
        None,
        D,
        C,
        B,
        A,
        S
    }
}
