// Stand-in for Mirror's NetworkWriterExtensions (Mirror): writers for the value types the game serializes.
using System;
using System.Text;

namespace Mirror
{
    public static class NetworkWriterExtensions
    {
        public static void WriteInt(this NetworkWriter writer, int value)
        {
            writer.WriteBytes(BitConverter.GetBytes(value), 0, sizeof(int));
        }

        public static void WriteString(this NetworkWriter writer, string value)
        {
            if (value == null)
            {
                writer.WriteBytes(BitConverter.GetBytes((ushort)0), 0, sizeof(ushort));
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // Past 65534 bytes this throws OverflowException, not the exception Mirror's own
            // length check throws.
            writer.WriteBytes(BitConverter.GetBytes(checked((ushort)(bytes.Length + 1))), 0, sizeof(ushort));
            writer.WriteBytes(bytes, 0, bytes.Length);
        }
    }
}
