/*
 * Serves zone lists to clients over UDP on port 4990. One thread binds the socket and receives
 * datagrams, routing each by sender endpoint to a Connection kept in a dictionary and creating one
 * for any new sender. A second thread polls every connection: it sends each queued outgoing packet
 * and answers each list request with a zone-list stream built by the shared ZoneListener. A timer
 * drops disconnected connections each minute. All three touch the dictionary only under
 * _lockClients, and Stop closes the socket to end the loops.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using System.Collections.Generic;

using Subspace.Net2 ;
using Subspace.Net2.Logging ;

namespace Central
{
    class ClientListener:IDisposable
    {
        /// <summary>
        /// ZoneDownloader also connects to this port on peer servers, so peers fetch lists through
        /// this same path.
        /// </summary>
        public const int CLIENT_PORT = 4990;

        public const byte CLIENT_LIST_REQUEST = 0x01 ;

        private ZoneListener zoneListener ;
        private Socket server;
        private Thread clientListenerThread;
        private bool running;
        /// <summary>
        /// Keyed by sender endpoint; read and written by the receive thread, the poll thread and
        /// the cleanup timer, always under _lockClients.
        /// </summary>
        private Dictionary<IPEndPoint, Connection> clients = new Dictionary<IPEndPoint, Connection>();
        private Thread NetThread;

        private System.Timers.Timer CleanDisconnectedClientsTimer;
        private object _lockClients = new object();

        public ClientListener(ZoneListener zlistener)
        {
            server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            zoneListener = zlistener;

            // Threads are created here but only started later: the receive thread by Start, the
            // poll thread by Run after the socket is bound.
            NetThread = new Thread(NetRun);

            clientListenerThread = new Thread(Run);

            CleanDisconnectedClientsTimer = new System.Timers.Timer();

            CleanDisconnectedClientsTimer.AutoReset = true;
            CleanDisconnectedClientsTimer.Interval = 60000; // clean every one mins

            CleanDisconnectedClientsTimer.Elapsed +=new ElapsedEventHandler(CleanDisconnectedClients_Elapsed);

        }

        public void Start()
        {
            if (!running)
            {
                Logger.Log('I', "ClientListener", "Starting...");
                running = true;
                clientListenerThread.Start();
                CleanDisconnectedClientsTimer.Start();
            }
            else
            {
                throw new InvalidOperationException("Already Running");
            }
        }

        private void Run()
        {
            // Binding happens on the receive thread, so a bind failure is thrown there and not
            // from Start.
            server.Bind(new IPEndPoint(IPAddress.Any, CLIENT_PORT));

            // The poll thread starts only after the bind, so its SendTo calls go out from port
            // 4990.
            NetThread.Start();

            while (running)
            {
                try
                {
                    EndPoint clientEndpoint = new IPEndPoint(IPAddress.Any, 0);
                    // A fresh 1500-byte buffer per datagram, trimmed below to the received length
                    // so Message holds only the bytes that arrived.
                    byte[] bytes = new byte[1500];
                    int length = server.ReceiveFrom(bytes, ref clientEndpoint);

                    Array.Resize(ref bytes, length);

                    Message msg = new Message(bytes);

                    lock (_lockClients)
                    {
                        // does the client already exist
                        bool KnownClient = clients.ContainsKey((IPEndPoint)clientEndpoint);

                        if (KnownClient)
                        {
                            // A known sender's datagram goes to its existing Connection; the poll
                            // thread later reads what it decodes through NextIn.
                            clients[(IPEndPoint)clientEndpoint].NewMessage(msg);
                        }
                        else
                        {
                            Logger.Log('I', "ClientListener", "Download Started from: {0}", clientEndpoint);
                            // not known add a new client
                            Connection c = new Connection((IPEndPoint)clientEndpoint, ConnectionMode.Stoc, EncryptionType.VIE);
                            c.NewMessage(msg); // assume a connection start packet (vie) for simplicity
                            clients.Add((IPEndPoint)clientEndpoint, c);
                        }
                    }
                }
                catch (System.Net.Sockets.SocketException se)
                {
                    // a reset is a client gone away from an earlier send, not an error of the server
                    if (running && se.SocketErrorCode != SocketError.ConnectionReset)
                    {
                        // Any other socket error while running ends the receive thread. After
                        // Stop, running is false, so the error from the closed socket is swallowed
                        // and the loop exits.
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Runs every minute on a timer thread. Keys are gathered first and removed afterwards
        /// because removing from a Dictionary while enumerating it throws
        /// InvalidOperationException.
        /// </summary>
        private void CleanDisconnectedClients_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (_lockClients)
            {
                int before = clients.Count;
                
                List<IPEndPoint> removeClients = new List<IPEndPoint>();

                foreach (KeyValuePair<IPEndPoint, Connection> client in clients)
                {
                    if (client.Value.State == ConnectionState.Disconnected)
                    {
                        removeClients.Add(client.Key);
                    }
                }

                foreach (IPEndPoint removeClient in removeClients)
                {
                    clients.Remove(removeClient);
                }

                Logger.Log('D', "ClientListener", "Cleaned Connections: {0} to {1}", before, clients.Count);
            }
        }

        /// <summary>
        /// Polls the connections in one locked pass. It sends each outgoing packet to that
        /// connection's endpoint and answers incoming messages of type CLIENT_LIST_REQUEST. When
        /// the pass leaves yield set, the thread sleeps 100 ms before polling again.
        /// </summary>
        private void NetRun()
        {
            bool yield = false;
            while (running)
            {

                
                lock (_lockClients)
                {
                    if (clients.Count < 1)
                    {
                        yield = true; // just in case the cleanup function has made the list empty
                    }

                    if (!yield)
                    {
                        foreach (KeyValuePair<IPEndPoint, Connection> client in clients)
                        {
                            // yield if theres no data
                            yield = true;

                            Message outgoing = client.Value.NextOut();
                            if (outgoing != null)
                            {
                                yield = false;
                                server.SendTo(outgoing.ToArray(), client.Value.Client);
                            }

                            Message incoming = client.Value.NextIn();
                            if (incoming != null)
                            {
                                yield = false;

                                // A list request is exactly five bytes: the type byte, then
                                // minimum and maximum player counts as little-endian 16-bit values
                                // at offsets 1 and 3. For example, 01 05 00 00 00 asks for zones
                                // with at least 5 players and no upper bound.
                                if (incoming[0] == CLIENT_LIST_REQUEST)
                                {
                                    if (incoming.Length == 5)
                                    {
                                        int min = incoming.UInt16LE(1);
                                        int max = incoming.UInt16LE(3);

                                        Message zoneList = zoneListener.CreateZoneListPacket(min, max);
                                        client.Value.SendStream(zoneList);
                                    }
                                    else
                                    {
                                        Logger.Log('W', "ClientListener", "Invalid client list request from : {0}", client.Value.Client);
                                    }
                                }
                            }
                    }
                }
                }

                if (yield)
                {
                    Thread.Sleep(100);
                    yield = false;
                }
            }
        }

        public void Stop()
        {
            if (running)
            {
                // running is cleared before the socket closes, so the receive loop treats the
                // resulting socket error as shutdown and the poll loop ends on its next check.
                running = false;
                server.Close();
                CleanDisconnectedClientsTimer.Stop();

                Logger.Log('I', "ClientListener", "Stopped");
            }
            else
            {
                throw new InvalidOperationException("Not Running");
            }
        }

        public void Dispose()
        {
            CleanDisconnectedClientsTimer.Dispose();
            server.Close();
            GC.SuppressFinalize(this);
        }
    }
}
