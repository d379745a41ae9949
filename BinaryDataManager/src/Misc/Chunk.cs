using System;

namespace BinaryDataManager.Misc
{
    /// <summary>
    /// A piece of a download: its bytes and the file offsets it covers, the end offset exclusive.
    /// </summary>
    public class Chunk
    {
        private byte[] buffer;
        private int offset;
        private int endByte;

        public Chunk(byte[] buffer, int offset, int endByte)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.endByte = endByte;
        }

        public byte[] getChunkBuffer()
        {
            return buffer;
        }

        public int getOffset()
        {
            return offset;
        }

        public int getEndByte()
        {
            return endByte;
        }
    }
}
