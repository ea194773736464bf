/*
 * Pairs a Core connection with the client's UDP endpoint, so ClientListener knows where to send
 * each connection's outgoing packets.
 */
using System.Net;

using Subspace.Net2;

namespace Central
{
    class Connection:Core
    {
        public IPEndPoint Client ;

        public Connection ( System.Net.IPEndPoint endpoint , ConnectionMode mode , EncryptionType type ) : base(mode,type)
        {
            Client = endpoint;
        }

        public Connection ( System.Net.IPEndPoint endpoint ): base()
        {
            Client = endpoint;
        }
    }
}
