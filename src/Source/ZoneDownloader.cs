/*
 * Fetches the zone list from one peer directory server per Start and merges it into the shared
 * ZoneListener. Start launches a download thread that connects a UDP client to the current peer
 * and feeds every received datagram into a Core connection. A second thread sends that
 * connection's outgoing packets, issues one list request once connected, and parses the response.
 * Success or failure both advance to the next configured peer and call Stop, which ends both
 * loops, so successive Start calls rotate through the peers.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Configuration;
using System.Collections.Generic;

using Subspace.Net2;
using Subspace.Net2.Logging;

namespace Central
{
    class ZoneDownloader:IDisposable
    {

        public const byte CLIENT_LIST_RESPONSE = 0x01;

        private ZoneListener zoneListener ;
        private Core conn;

        UdpClient client ;
      
        private bool running;
        private bool sendRequest;

        private Thread NetThread ;
        private Thread zoneDownloadThread;


        /// <summary>
        /// Index into directoryServerPeers of the peer the next download uses.
        /// </summary>
        private int currentPeer = 0;
        private List<string> directoryServerPeers = new List<string>();

        public ZoneDownloader ( ZoneListener zlistener )
        {
            zoneListener = zlistener;

            string Peers = ConfigurationManager.AppSettings["Peers"];
            // Splitting on both spaces and commas leaves empty strings for runs such as ", "; the
            // length check below drops them along with one-character entries.
            string [] PeerList = Peers.Split(new char[] { ' ',',' });

            foreach (string Peer in PeerList)
            {
                if (Peer.Length > 1)
                {
                    directoryServerPeers.Add(Peer);
                }
            }
        }


        public void Start()
        {
            if (!running)
            {
                Logger.Log('I', "ZoneDownloader", "Starting download...");
                running = true;

                // A new thread is created per download, since a Thread cannot be restarted.
                zoneDownloadThread = new Thread(Download);
                zoneDownloadThread.Start() ;

                // Set after the thread starts; NetRun acts on it only once the connection reports
                // Connected.
                sendRequest = true;
            }
            else
            {
                throw new InvalidOperationException("Already Running");
            }
        }
        

        /// <summary>
        /// Advances round-robin: with three peers the index goes 0, 1, 2, 0.
        /// </summary>
        private void nextpeer()
        {
            currentPeer++;
            if (currentPeer >= directoryServerPeers.Count)
            {
                currentPeer = 0;
            }
        }

        private void Download()
        {
            if (directoryServerPeers.Count < 1)
            {
                Logger.Log('E', "ZoneDownloader", "Failed Download: No Directory Server Peers Configured");
                return;
            }

            
            try
            {
                client = new UdpClient();
                // A 4000 ms receive timeout makes a silent peer fail the receive below, which
                // moves on to the next peer.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 4000); 


                // Peers are reached on ClientListener.CLIENT_PORT, the port servers of this kind
                // serve lists on.
                client.Connect(directoryServerPeers[currentPeer], ClientListener.CLIENT_PORT);
                Logger.Log('I', "ZoneDownloader", "Using Peer: {0}", directoryServerPeers[currentPeer]);
            }
            catch (SocketException se)
            {
                Logger.Log('E', "ZoneDownloader", "ERROR at {0}: {1}", directoryServerPeers[currentPeer], se.Message);
                nextpeer();
                Stop();
                return;
            }

            // retrieve zone list from current zone
            conn = new Core(ConnectionMode.Ctos, EncryptionType.VIE);
            // The handshake packet leaves through NetRun's NextOut step, not from this thread.
            conn.SendConnection(EncryptionType.VIE);

            NetThread = new Thread(NetRun);
            NetThread.Start();

            while (running)
            {
                try
                {
                    // 64 KiB holds any UDP datagram, so no reply is cut short.
                    Byte[] bytes = new Byte[65536];
                    int length = client.Client.Receive(bytes, bytes.Length, SocketFlags.None);
                    
                    Byte[] realbytes = new Byte[length];
                    Array.ConstrainedCopy(bytes, 0, realbytes, 0, length);

                    Message msg = new Message(realbytes);
                    conn.NewMessage(msg);
                }
                catch (Exception e)
                {
                    // When Stop has already cleared running, the exception comes from the closed
                    // client and is ignored, and the loop then exits.
                    if (running)
                    {
                        Logger.Log('E', "ZoneDownloader", "Download Failed at: {0} :{1}", directoryServerPeers[currentPeer], e);
                        nextpeer();
                        Stop();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Drops the type byte, then reads records in GenerateZoneData's layout until the message
        /// is empty. The title is read from the 64 bytes spanning title and padding. Each record is
        /// removed as its fixed 78 bytes plus the description and terminator; a 10-character
        /// description gives 89 bytes. Zones arrive with an empty password.
        /// </summary>
        private void ProcessZoneList(Message msg)
        {
            msg.EraseStart(1);
            if (msg.Length < 1)
            {
                return;
            }

            List<Zone> zonelist = new List<Zone>();

            while (msg.Length > 0)
            {
                Zone z = new Zone(
                    new IPEndPoint(new IPAddress(msg.GetBytes(0, 4)), msg.UInt16LE(4)),
                    msg.UInt16LE(6),
                    msg.UInt16LE(8),
                    msg.UInt32LE(10),
                    msg.GetString(14, 64),
                    "",
                    msg.GetStringNullTerminated(78)
                    );

                zonelist.Add(z);

                msg.EraseStart(78 + z.Description.Length + 1);
            }

            zoneListener.AddZones(zonelist);
        }

        private void NetRun()
        {
            bool yield = false;
            while(running)
            {
                yield = true;

                // The request is sent once per download with zero minimum and zero maximum, which
                // CreateZoneListPacket treats as every zone.
                if (conn.State == ConnectionState.Connected && sendRequest)
                {
                    conn.SendSync();
                    // send zonelist request
                    conn.SendReliable(new Message(new byte [] { ClientListener.CLIENT_LIST_REQUEST, 0x00, 0x00, 0x00, 0x00 }));
                    sendRequest = false;
                }

                Message outgoing = conn.NextOut();
                if (outgoing != null)
                {
                    yield = false;

                    try
                    {
                        client.Send(outgoing.ToArray(),outgoing.Length);
                    }
                    catch (ObjectDisposedException)
                    {
                        // Stop has closed the client: the loop ends
                    }
                    catch (SocketException)
                    {
                        // the peer has gone: the download thread's receive fails or times out, and stops the download
                    }
                }

                Message incoming = conn.NextIn();
                if (incoming != null)
                {
                    yield = false;

                    if (incoming[0] == CLIENT_LIST_RESPONSE)
                    {
                        ProcessZoneList(incoming);
                        nextpeer();
                        Stop() ;
                    }
                }
                
                if (yield)
                {
                    Thread.Sleep(100);
                    yield = false;
                }
            }
        }

        /// <summary>
        /// Clearing running first lets both loops end and tells Download's catch that the closing
        /// socket's error is expected.
        /// </summary>
        public void Stop() 
        {
            running = false;

            if (conn != null)
            {
                conn.SendDisconnect();
            }
            
            client.Close();
            Logger.Log('I', "ZoneDownloader", "Download Complete");
        }

        public void Dispose() 
        {
            if (client != null)
            {
                client.Close();
            }

            if (conn != null)
            {
                conn.Dispose();
            }

            GC.SuppressFinalize(this);
        }

    }
}
