/*
 * Owns the server's zone table, a dictionary keyed by zone name and guarded by _lockZoneList. A
 * listener thread on UDP port 4991 accepts registrations from zone servers and answers their
 * four-byte pings. AddZones merges zones from the startup file and peer downloads, and
 * CreateZoneListPacket serves the table to ClientListener. CollectStats pings each zone to refresh
 * player counts and WriteStats dumps the table to a file; both are driven by Central's timer.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

using Subspace.Net2;
using Subspace.Net2.Logging;

namespace Central
{
    class ZoneListener:IDisposable
    {
        public const int ZONE_PORT = 4991;

        private bool running;
        private Socket server;
        private Thread zoneListenerThread;
     
        /// <summary>
        /// Keyed by Name, which the Zone constructor caps at 32 characters, so titles equal in
        /// their first 32 characters share one entry.
        /// </summary>
        private Dictionary<string, Zone> zoneList = new Dictionary<string,Zone>();

        private object _lockZoneList = new object();

        public ZoneListener()
        {
            server = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
           
            zoneListenerThread = new Thread(Run);
        }

        public void Start()
        {
            if (!running)
            {
                Logger.Log('I', "ZoneListener", "Starting...");
                running = true;
                zoneListenerThread.Start();
            }
            else
            {
                throw new InvalidOperationException("Already Running");
            }
        }

        /// <summary>
        /// Builds a reply of type byte 0x01 followed by each zone record whose player count lies in
        /// [MinPlayers, MaxPlayers); a MaxPlayers of 0 means no upper limit. With min 10 and max
        /// 50, a zone with 49 players is listed and one with 50 is not.
        /// </summary>
        public Message CreateZoneListPacket(int MinPlayers, int MaxPlayers)
        {
            Message msg = new Message(new Byte[] { 0x01 });

            if (MaxPlayers == 0)
            {
                MaxPlayers = Int32.MaxValue;
            }

                lock (_lockZoneList)
                {
                    foreach (Zone z in zoneList.Values)
                    {
                        if (z.PlayerCount >= MinPlayers && z.PlayerCount < MaxPlayers)
                        {
                            msg.Append(z.GenerateZoneData());
                        }
                    }
                }

            return msg;
        }

        /// <summary>
        /// A name not yet listed is added. An existing entry is replaced only when the stored and
        /// incoming passwords are equal; otherwise the incoming zone is skipped. Unlike
        /// registrations in Run, an empty stored password does not let a different password
        /// through.
        /// </summary>
        public void AddZones(IList<Zone> zonelist) 
        {
        
            lock (_lockZoneList)
            {
                foreach(Zone lz in zonelist) 
                {
                    if (zoneList.ContainsKey(lz.Name))
                    {
                        if (zoneList[lz.Name].Password == lz.Password)
                        {
                            zoneList[lz.Name] = lz;
                            Logger.Log('D', "ZoneListener", "Updated Zone: {0}", lz.Name);
                        }
                    }
                    else
                    {
                        Logger.Log('I', "ZoneListener", "New Zone: {0}", lz.Name);
                        zoneList.Add(lz.Name, lz);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the zones under the lock and pings them without it, so a slow zone holds up
        /// neither registrations nor list requests. Each zone is pinged on its port plus one with a
        /// 4000 ms receive timeout and a 2000 ms send timeout; a socket failure is logged and that
        /// zone skipped.
        /// </summary>
        public void CollectStats()
        {
            Logger.Log('I', "Stats", "Starting Statistics Collection");

            List<Zone> statzones = new List<Zone>();

            lock (_lockZoneList)
            {
                statzones.AddRange(zoneList.Values);
            }

            foreach (Zone z in statzones)
            {
                UdpClient client = new UdpClient();

                try
                {
                    client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 4000);
                    client.Client.SendTimeout = 2000;
                    // Create the zone's ping end point
                    IPEndPoint ZoneEndPoint = new IPEndPoint(z.Location.Address, z.Location.Port + 1);

                    // set the connection's target point
                    client.Connect(ZoneEndPoint);

                    Message pingmessage = Ping.CreatePing();

                    // send ping
                    client.Send(pingmessage.ToArray(), pingmessage.Length);
                    
                    // wait for a pong
                    byte[] bytes = new byte[65536];
                    int length = client.Client.Receive(bytes, bytes.Length, SocketFlags.None);

                    Byte[] realbytes = new Byte[length];
                    Array.ConstrainedCopy(bytes, 0, realbytes, 0, length);
                    Message pongmessage = new Message(realbytes);

                    int Players = Ping.PlayersFromPong(pongmessage);

                    // ok if its changed lets record it upstairs

                    if (Players != z.PlayerCount)
                    {
                        lock (_lockZoneList)
                        {
                            if (zoneList.ContainsKey(z.Name))
                            {
                                Logger.Log('D', "Stats", "Updated {0} has {1} players (had {2})", z.Name, Players, z.PlayerCount);
                                // The entry is looked up again by name because a registration may
                                // have replaced the snapshot's object in the meantime; the new
                                // count goes on whichever zone is current.
                                zoneList[z.Name].UpdatePlayerCount(Players);
                            }
                            else
                            {
                                Logger.Log('I', "Stats", "Received update for zone: {0} no longer in list.", z.Name);
                            }
                        }
                    }
                }
                catch (SocketException se)
                {
                    Logger.Log('W', "Stats", "Failed to connect to {0} {1}", z.Name, z.Location);
                    Logger.Log('D', "Stats", "Error: {0}", se.Message);
                }
                finally
                {
                    client.Close();
                }
            }

            Logger.Log('I', "Stats", "Completed Statistics Collection");
        }

        /// <summary>
        /// Overwrites the file with one tab-separated line per zone, holding the lock so the table
        /// cannot change mid-write.
        /// </summary>
        public void WriteStats(string filename)
        {
            Logger.Log('I', "Stats", "Writing to: {0}", filename);

            lock (_lockZoneList)
            {
                TextWriter writer = new StreamWriter(filename, false);
                try
                {
                    foreach (Zone z in zoneList.Values)
                    {
                        writer.WriteLine(z.ToStatsString());
                    }
                }
                finally 
                {
                    if (writer != null)
                        writer.Dispose();

                }
            }
        }

        /// <summary>
        /// Empties the table when the thread starts, then loops on datagrams. Packets of 95 bytes
        /// or more are registrations, packets of exactly 4 bytes are pings, and anything else is
        /// logged as invalid.
        /// </summary>
        private void Run()
        {
            lock (_lockZoneList)
            {
                zoneList.Clear();
            }

            server.Bind(new IPEndPoint(IPAddress.Any, ZONE_PORT));
            server.SendTimeout = 5000;

            while (running)
            {
                byte[] bytes = new byte[1500];
                int length = 0;

                EndPoint clientEndpoint = new IPEndPoint(IPAddress.Any, 0);

                try
                {
                    length = server.ReceiveFrom(bytes, ref clientEndpoint);
                }
                catch (SocketException se)
                {
                    // After Stop, the closed socket's error is not logged; length stays 0, so the
                    // packet falls through to the invalid branch below.
                    if (running)
                    {
                        Logger.Log('E', "ZoneListener", "(listener)Socket Error: {0}", se);
                    }
                }

                Array.Resize(ref bytes, length);
                Message msg = new Message(bytes);
                

                if (length >= 95)
                {
                    // The address is taken from the sender, not the packet; only the port comes
                    // from offset 4.
                    IPEndPoint Location = new IPEndPoint(((IPEndPoint)clientEndpoint).Address, msg.UInt16LE(4));

                    // Registration layout: players at 6, scores at 8, version read as 16 bits at
                    // 10, title in 32 bytes at 14, password in 48 bytes at 46, and the description
                    // null-terminated from 94.
                    Zone l = new Zone(Location, msg.UInt16LE(6), msg.UInt16LE(8), msg.UInt16LE(10), msg.GetString(14, 32), msg.GetString(46, 48), msg.GetStringNullTerminated(94));

                    lock (_lockZoneList)
                    {
                        if (zoneList.ContainsKey(l.Name))
                        {
                            // An entry registered with an empty password can be replaced by any
                            // sender; otherwise the incoming password must match.
                            if (zoneList[l.Name].Password == "" || zoneList[l.Name].Password == l.Password)
                            {
                                zoneList[l.Name] = l;
                                Logger.Log('D', "ZoneListener", "Updated Zone: {0}", l.Name);
                            }
                            else
                            {
                                Logger.Log('W', "ZoneListener", "Invalid Password for: {0} Update was attempted by {1}", zoneList[l.Name].Name, clientEndpoint);
                            }
                        }
                        else
                        {
                            zoneList.Add(l.Name, l);
                            Logger.Log('I', "ZoneListener", "New Zone: {0}", l.Name);
                        }
                    }
                }
                else if (length == 4)
                {
                    // handle ping
                    msg.InsertDWord(1);
                    
                    try
                    {
                        // The reply goes back to the sender's endpoint; a send failure is logged
                        // and the loop continues.
                        server.SendTo(msg.ToArray(), clientEndpoint);
                    }
                    catch (SocketException se)
                    {
                        Logger.Log('E', "ZoneListener", "(ping response) Socket Error: {0}", se);
                    }

                    Logger.Log('D', "ZoneListener", "Responded to Ping from: {0}", clientEndpoint);                    
                }
                else
                {
                    Logger.Log('W', "ZoneListener", "Invalid Packet Recieved from: {0}", clientEndpoint);
                }
            }
        }

        public void Stop()
        {
            if (running)
            {
                Logger.Log('I', "ZoneListener", "Stopping...");
                // running is cleared before closing, so the receive error raised by the close is
                // not logged.
                running = false;

                server.Close() ;
            }
            else
            {
                throw new InvalidOperationException("Not Running");
            }
        }

        public void Dispose() 
        {
            server.Close();
            GC.SuppressFinalize(this);
        }
    }
}
