/*
 * Gives event subscribers only the reply text of an RCON packet.
 */
namespace RCONPlugin
{
    public interface IRconPacket
    {
        string Body { get; }
    }
}
