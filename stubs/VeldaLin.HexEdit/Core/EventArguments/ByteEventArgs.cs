/*
 * Part of the hex editor stand-in (see HexEditor.cs), raised with HexEditor.BytesModified: the
 * position in the stream of the byte that was edited.
 */
using System;

namespace VeldaLin.HexEdit.Core.EventArguments
{
    public class ByteEventArgs : EventArgs
    {
        public ByteEventArgs(long bytePositionInStream)
        {
            BytePositionInStream = bytePositionInStream;
        }

        public long BytePositionInStream { get; }
    }
}
