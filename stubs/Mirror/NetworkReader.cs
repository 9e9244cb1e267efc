// Stand-in for Mirror's NetworkReader (Mirror): reads values back from a byte buffer.
using System;
using System.IO;

namespace Mirror
{
    public class NetworkReader
    {
        private readonly byte[] _buffer;

        public NetworkReader(byte[] bytes)
        {
            // A null array reads as empty here; Mirror's own reader throws on null.
            _buffer = bytes ?? Array.Empty<byte>();
        }

        public int Position { get; set; }

        internal int Remaining => _buffer.Length - Position;

        internal ArraySegment<byte> ReadBytesSegment(int count)
        {
            if (count < 0 || count > Remaining)
            {
                throw new EndOfStreamException($"ReadBytesSegment can't read {count} bytes because it would read past the end of the stream. {this}");
            }
            ArraySegment<byte> segment = new ArraySegment<byte>(_buffer, Position, count);
            Position += count;
            return segment;
        }

        public override string ToString()
        {
            return $"[{Position}/{_buffer.Length}]";
        }
    }
}
