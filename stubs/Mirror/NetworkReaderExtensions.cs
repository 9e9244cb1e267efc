// Stand-in for Mirror's NetworkReaderExtensions (Mirror): readers for the value types the game serializes.
using System;
using System.Text;

namespace Mirror
{
    public static class NetworkReaderExtensions
    {
        public static int ReadInt(this NetworkReader reader)
        {
            ArraySegment<byte> bytes = reader.ReadBytesSegment(sizeof(int));
            return BitConverter.ToInt32(bytes.Array, bytes.Offset);
        }

        public static string ReadString(this NetworkReader reader)
        {
            ArraySegment<byte> header = reader.ReadBytesSegment(sizeof(ushort));
            ushort size = BitConverter.ToUInt16(header.Array, header.Offset);
            if (size == 0)
            {
                return null;
            }
            // Unlike Mirror, no maximum string length is checked before these bytes are read.
            ArraySegment<byte> bytes = reader.ReadBytesSegment(size - 1);
            return Encoding.UTF8.GetString(bytes.Array, bytes.Offset, bytes.Count);
        }
    }
}
