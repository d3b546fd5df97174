/*
 * Builds and reads Source RCON frames: little-endian size, ID and type integers, a UTF-8 body,
 * then two zero bytes. GetBytes writes a whole frame, size prefix included. TryParse expects data
 * that starts at the ID, with the size prefix already stripped off. Outgoing packets take their
 * IDs from one counter shared across the process, so a reply can be matched to its request by ID.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Threading;

namespace RCONPlugin
{
    public class SourceRconPacket : IRconPacket
    {
        public enum PacketType
        {
            Response = 0,
            /// <summary>
            /// Value 2 is used both for command requests and for the server's login verdict, so a
            /// packet's direction decides which one it is.
            /// </summary>
            ExecCommandOrAuthResponse = 2,
            Auth = 3
        }

        /// <summary>
        /// Shared by every instance. Interlocked.Increment gives concurrent constructors distinct
        /// IDs, starting at 1, and wraps to int.MinValue after int.MaxValue.
        /// </summary>
        private static int LastID;

        public int ID { get; set; }
        public PacketType Type { get; set; }
        public string Body { get; set; } = "";

        /// <summary>
        /// Leaves ID at 0 and Type at Response (0). TryParse and object initialisers use it to set
        /// every field themselves.
        /// </summary>
        public SourceRconPacket()
        {
        }

        public SourceRconPacket(PacketType type, string body)
        {
            ID = Interlocked.Increment(ref LastID);
            Type = type;
            Body = body;
        }

        public byte[] GetBytes()
        {
            byte[] body = Encoding.UTF8.GetBytes(Body);
            // The 14 extra bytes are the three 4-byte integers plus two trailing bytes. A new
            // array is all zeros, so those two bytes are already the terminators. Body.Length is
            // counted in UTF-8 bytes, not chars.
            byte[] bytes = new byte[body.Length + 14];

            // Size counts everything after itself. For "hi" it is 2 + 10 = 12, in a 16-byte frame.
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0), body.Length + 10);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), ID);
            BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), (int)Type);
            body.CopyTo(bytes, 12);

            return bytes;
        }

        public static bool TryParse(byte[] data, out SourceRconPacket? packet)
        {
            packet = null;

            // At least the 4-byte ID, the 4-byte type and the two trailing bytes are needed.
            // Shorter input returns false with packet left null.
            if (data.Length < 10)
            {
                return false;
            }

            // The body runs from offset 8 and leaves out the last two bytes. For 12 bytes holding
            // "hi", that is 2 bytes at offset 8. The cast to PacketType keeps any integer,
            // including ones that are not enum members.
            packet = new SourceRconPacket
            {
                ID = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(0)),
                Type = (PacketType)BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4)),
                Body = Encoding.UTF8.GetString(data, 8, data.Length - 10)
            };

            return true;
        }

        public override string ToString()
        {
            return $"ID: {ID}, Type: {Type}, Body: {Body}";
        }
    }
}
