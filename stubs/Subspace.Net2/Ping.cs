// Stand-in for the Subspace.Net2 library, written from Central's calls: a zone ping is 4 bytes, a
// timestamp; the zone answers with its player count (a DWord) followed by the 4 bytes it got.
using System;

namespace Subspace.Net2
{
    public static class Ping
    {
        public static Message CreatePing()
        {
            Message ping = new Message();
            ping.PushDWord((uint)Environment.TickCount);
            return ping;
        }

        public static int PlayersFromPong(Message pong)
        {
            return (int)pong.UInt32LE(0);
        }
    }
}
