/*
 * Checks both directions of the frame format against one hand-built 16-byte frame, plus the
 * refusal of input too short to hold a packet.
 */
using RCONPlugin;
using Xunit;

namespace RCONPlugin.Tests
{
    public class SourceRconPacketTests
    {
        // Size 12 | ID 5 | Type 2 | "hi" | 0 | 0, all integers little-endian.
        private static readonly byte[] EchoBytes =
        {
            12, 0, 0, 0, 5, 0, 0, 0, 2, 0, 0, 0, (byte)'h', (byte)'i', 0, 0
        };

        [Fact]
        public void GetBytesAndTryParseFollowTheWireFormat()
        {
            SourceRconPacket packet = new() { ID = 5, Type = SourceRconPacket.PacketType.ExecCommandOrAuthResponse, Body = "hi" };
            Assert.Equal(EchoBytes, packet.GetBytes());

            // [4..] drops the 4-byte size prefix, because TryParse expects data that starts at the
            // ID. That leaves 12 bytes and a 2-byte body.
            Assert.True(SourceRconPacket.TryParse(EchoBytes[4..], out SourceRconPacket? parsed));
            Assert.Equal(5, parsed!.ID);
            Assert.Equal(SourceRconPacket.PacketType.ExecCommandOrAuthResponse, parsed.Type);
            Assert.Equal("hi", parsed.Body);
        }

        [Fact]
        public void TryParseRefusesDataTooShortForAPacket()
        {
            // Nine bytes is one short of the 10-byte minimum of ID, type and two terminators.
            Assert.False(SourceRconPacket.TryParse(new byte[9], out SourceRconPacket? parsed));
            Assert.Null(parsed);
        }
    }
}
