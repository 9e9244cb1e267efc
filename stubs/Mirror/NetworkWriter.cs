// Stand-in for Mirror's NetworkWriter (Mirror): a growing byte buffer that values are written into.
using System;

namespace Mirror
{
    public class NetworkWriter
    {
        private byte[] _buffer = new byte[64];

        public int Position { get; set; }

        public byte[] ToArray()
        {
            byte[] data = new byte[Position];
            Array.Copy(_buffer, data, Position);
            return data;
        }

        internal void WriteBytes(byte[] bytes, int offset, int count)
        {
            if (Position + count > _buffer.Length)
            {
                Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, Position + count));
            }
            Array.Copy(bytes, offset, _buffer, Position, count);
            Position += count;
        }
    }
}
