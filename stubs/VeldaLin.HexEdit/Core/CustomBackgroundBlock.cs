/*
 * Part of the hex editor stand-in (see HexEditor.cs): a run of bytes the editor draws on a
 * coloured background, with a description of what the bytes are.
 */
using System.Windows.Media;

namespace VeldaLin.HexEdit.Core
{
    public sealed record CustomBackgroundBlock(long StartOffset, long Length, Brush Color, string Description);
}
