/*
 * Integration tests run Central's zone listener, client listener, zone downloader and stats
 * collection over real loopback UDP, and one test starts the built program as its own dotnet
 * process. Results come from a StringWriter registered with the static Logger, or from the child's
 * console and files, and are polled for with WaitFor rather than expected at once. Game clients
 * and peers are played by the Subspace.Net2 Core, fed by hand through NewMessage and NextOut,
 * while zones are raw UdpClient sockets sending datagrams built byte by byte.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Central;
using Subspace.Net2;
using Subspace.Net2.Logging;
using Xunit;

// the tests bind the real ports 4990 and 4991
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Central.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets an empty log, and Dispose runs
    /// after it.
    /// </summary>
    public class CentralTests : IDisposable
    {
        /// <summary>
        /// Logger locks this same object while writing to it, which is why Logged locks it too.
        /// </summary>
        private StringWriter log = new StringWriter();

        public CentralTests()
        {
            Logger.LoggingEnabled = true;
            // DIWE holds all four level letters, so everything logged in this process during the
            // test lands in log.
            Logger.OpenLog("Test", log, "DIWE");
        }

        public void Dispose()
        {
            Logger.CloseLog("Test");
        }

        // The built program, started as a user would, with its own settings and startup file
        [Fact]
        public void ProgramServesItsStartupZonesAndReloadsThemBeforeEachDownload()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            string settings = "LogFile=Central.log LogFileDetail=DIWE ConsoleDetail=IWE ListenForZones=1 StatsRefresh=1 StatsFile=stats.txt StartupFile=zones.txt DownloadPeers=1 DownloadEvery=1 Peers=127.0.0.1";
            // Each pair is split at '=', so StatsFile=stats.txt becomes <add key="StatsFile"
            // value="stats.txt" />; no key or value here may hold a space or '='.
            File.WriteAllText(Path.Combine(dir, "Central.dll.config"), "<configuration><appSettings>"
                + String.Concat(settings.Split(' ').Select(s => String.Format("<add key=\"{0}\" value=\"{1}\" />", s.Split('=')[0], s.Split('=')[1])))
                + "</appSettings></configuration>");
            string zonesFile = Path.Combine(dir, "zones.txt");
            File.WriteAllText(zonesFile, "Alpha|127.0.0.1|5000|First zone\n");

            ProcessStartInfo start = new ProcessStartInfo("dotnet", "Central.dll") { WorkingDirectory = dir, RedirectStandardOutput = true };
            StringBuilder output = new StringBuilder();
            Func<string> console = () => { lock (output) { return output.ToString(); } };
            Process central = Process.Start(start);
            central.OutputDataReceived += (sender, e) => { lock (output) { output.AppendLine(e.Data); } };
            central.BeginOutputReadLine();
            try
            {
                // The first completed download and the bound client port must both show before a
                // request is sent; the console text is the failure message.
                Assert.True(WaitFor(() => console().Contains("Download Complete") && Bound(ClientListener.CLIENT_PORT)), console());
                Assert.StartsWith("Central v", console());
                Assert.Contains("Using Peer: 127.0.0.1", console());
                Assert.Contains("Alpha", Text(Download(new byte[] { 0x01, 0, 0, 0, 0 })));

                // Beta is only written to the file, so finding it in a later list shows the file
                // was read again.
                File.AppendAllText(zonesFile, "Beta|127.0.0.1|5002|Second zone\n");
                string stats = Path.Combine(dir, "stats.txt");
                // Split gives one piece more than there are matches, so 3 means exactly two
                // completed downloads; the stats file must also name Alpha.
                Assert.True(WaitFor(() => console().Split("Download Complete").Length == 3
                    && File.Exists(stats) && File.ReadAllText(stats).Contains("Alpha"), 90), console());
                Assert.Contains("Beta", Text(Download(new byte[] { 0x01, 0, 0, 0, 0 })));
                Assert.Contains("127.0.0.1\t5000\t100\t1\tAlpha\tFirst zone", File.ReadAllLines(stats));
                Assert.Contains("D ZoneListener: Updated Zone: Alpha", File.ReadAllText(Path.Combine(dir, "Central.log")));
            }
            finally
            {
                central.Kill(true);
                central.WaitForExit();
                Directory.Delete(dir, true);
            }
        }

        // Zone registration on 4991
        [Fact]
        public void ZoneRegistersAndOnlyItsPasswordUpdatesIt()
        {
            ZoneListener zones = StartZones();
            try
            {
                UdpClient zone = new UdpClient("127.0.0.1", ZoneListener.ZONE_PORT);
                // In order: a registration, a wrong-password update, a right-password update, a
                // zone with an empty password, an update of it with a password, and ten bytes that
                // fit no packet.
                foreach (byte[] packet in new byte[][] { Registration("Guarded", "pw", 7, "first"), Registration("Guarded", "bad", 8, "hijack"),
                    Registration("Guarded", "pw", 9, "second"), Registration("Open", "", 1, "unclaimed"), Registration("Open", "any", 3, "claimed"), new byte[10] })
                {
                    zone.Send(packet, packet.Length);
                }
                Assert.True(WaitFor(() => Logged().Contains("Invalid Packet Recieved from: " + zone.Client.LocalEndPoint)));
                Assert.Contains("Invalid Password for: Guarded", Logged());
                string[] lines = Stats(zones);
                // 9 and second show the right password updated Guarded; the wrong one, with 8 and
                // hijack, changed nothing.
                Assert.Contains("127.0.0.1\t5000\t9\t0\tGuarded\tsecond", lines);
                Assert.Contains("127.0.0.1\t5000\t3\t0\tOpen\tclaimed", lines);
                Assert.Equal(2, lines.Length);
            }
            finally
            {
                zones.Stop();
            }
        }

        // A 4-byte ping on 4991 comes back behind the DWord 1
        [Fact]
        public void ZoneListenerAnswersPing()
        {
            ZoneListener zones = StartZones();
            try
            {
                UdpClient client = new UdpClient("127.0.0.1", ZoneListener.ZONE_PORT);
                client.Client.ReceiveTimeout = 5000;
                client.Send(new byte[] { 9, 8, 7, 6 }, 4);
                IPEndPoint from = null;
                Assert.Equal(new byte[] { 1, 0, 0, 0, 9, 8, 7, 6 }, client.Receive(ref from));
            }
            finally
            {
                zones.Stop();
            }
        }

        // The zone list on 4990, as a stream, filtered by player count
        [Fact]
        public void ClientGetsTheZonesOfItsPlayerRangeAsOneStream()
        {
            ZoneListener zones = new ZoneListener();
            List<Zone> list = new List<Zone>();
            // Five zones each at 5, 10, 19 and 20 players; the range 10 to 20 must keep 10 and 19
            // and drop 5 and 20, so its low end counts and its high end does not.
            foreach (int players in new int[] { 5, 10, 19, 20 })
            {
                for (int i = 0; i < 5; i++)
                {
                    list.Add(new Zone(new IPEndPoint(IPAddress.Loopback, 5000 + i), (ushort)players, 0, 134, "Z" + players + "-" + i, "", new string('d', 300)));
                }
            }
            zones.AddZones(list);
            ClientListener clients = StartClients(zones);
            try
            {
                // the short request is logged and not answered: the first answer is for the second request
                Message received = Download(new byte[] { 0x01, 10 }, new byte[] { 0x01, 10, 0, 20, 0 });
                Assert.Contains("Invalid client list request", Logged());
                // Core enqueues a stream only once its pieces reach the total length, so received
                // is the whole list, equal byte for byte to the listener's own packet.
                Assert.Equal(zones.CreateZoneListPacket(10, 20).ToArray(), received.ToArray());
                string text = Text(received);
                Assert.Contains("Z10-0", text);
                Assert.Contains("Z19-4", text);
                Assert.DoesNotContain("Z5-", text);
                Assert.DoesNotContain("Z20-", text);

                // the one-minute clean-up, made short, drops the disconnected client
                ((System.Timers.Timer)typeof(ClientListener).GetField("CleanDisconnectedClientsTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(clients)).Interval = 100;
                // The interval above is set on a private field found by name; the one connection
                // goes because Download sent a disconnect before returning.
                Assert.True(WaitFor(() => Logged().Contains("Cleaned Connections: 1 to 0")));
            }
            finally
            {
                clients.Stop();
            }
        }

        // A download skips a peer that is down, and adds the next peer's list,
        // but a password-protected zone is not overwritten. Peers: 127.0.0.1, localhost
        // (a reply to 127.0.0.2 would come from 127.0.0.1, so it can't stand for a second peer)
        [Fact]
        public void DownloadMovesPastADownPeerAndKeepsProtectedZones()
        {
            // peer's list is what the client listener on 4990 will serve; ours is the listener the
            // downloader fills.
            ZoneListener peer = new ZoneListener();
            peer.AddZones(new List<Zone> { ZoneAt(5000, "Guarded", "", "theirs"), ZoneAt(5002, "Shared", "", "from peer") });
            ZoneListener ours = new ZoneListener();
            ours.AddZones(new List<Zone> { ZoneAt(6000, "Guarded", "pw", "mine") });
            new ZoneDownloader(ours).Dispose(); // before any download
            ZoneDownloader downloader = new ZoneDownloader(ours);

            downloader.Start();
            Assert.True(WaitFor(() => Logged().Contains("Download Complete")));
            Assert.Contains("Download Failed at: 127.0.0.1 ", Logged());

            ClientListener clients = StartClients(peer);
            try
            {
                // This run uses localhost, which also reaches this machine, where the peer's list
                // is now served.
                downloader.Start();
                Assert.True(WaitFor(() => Logged().Split("Download Complete").Length == 3));
                Assert.Contains("Using Peer: localhost", Logged());
                string[] lines = Stats(ours);
                // Guarded has a password here, so it keeps port 6000 and its description instead
                // of the peer's; Shared arrives with the peer's values.
                Assert.Contains("127.0.0.1\t6000\t100\t1\tGuarded\tmine", lines);
                Assert.Contains("127.0.0.1\t5002\t100\t1\tShared\tfrom peer", lines);
            }
            finally
            {
                clients.Stop();
            }

            // the next peer goes away in the middle of its list: the download fails, and the process stays up
            UdpClient leaving = new UdpClient(new IPEndPoint(IPAddress.Loopback, ClientListener.CLIENT_PORT));
            leaving.Client.ReceiveTimeout = 5000;
            downloader.Start();
            IPEndPoint from = null;
            Core leavingCore = new Core();
            // If this first datagram is the downloader's connection request, handling it queues
            // the 0x02 reply ahead of everything else.
            leavingCore.NewMessage(new Message(leaving.Receive(ref from)));
            // 25 × 480 + 1 = 12001 bytes, sent as 26 pieces: 25 of 480 bytes and a last one of 1
            // byte.
            leavingCore.SendStream(new Message(new byte[25 * Core.STREAM_PIECE + 1]));
            // The queue holds the reply and 26 pieces; sending 26 holds back the last piece, so
            // the list never completes.
            for (int i = 0; i < 26; i++)
            {
                byte[] packet = leavingCore.NextOut().ToArray();
                leaving.Send(packet, packet.Length, from);
            }
            leaving.Close();
            Assert.True(WaitFor(() => Logged().Split("Download Complete").Length == 4));
            Assert.Equal(3, Logged().Split("Download Failed at: 127.0.0.1 ").Length);
        }

        // Every zone is pinged on its port + 1; an answer sets the count, silence keeps it
        [Fact]
        public void StatsStoreAnsweredCountsAndKeepTheRest()
        {
            UdpClient zone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int pingPort = ((IPEndPoint)zone.Client.LocalEndPoint).Port;
            ZoneListener zones = new ZoneListener();
            // Answers sits one below the socket's port, so its ping on port + 1 lands here;
            // Silent's ping goes two above, where no answer is set up.
            zones.AddZones(new List<Zone> { ZoneAt(pingPort - 1, "Answers", "", "up"), ZoneAt(pingPort + 1, "Silent", "", "down") });
            Task.Run(() =>
            {
                IPEndPoint from = null;
                // The reply is the DWord 42 followed by the ping's own bytes, the layout
                // Ping.PlayersFromPong reads.
                byte[] pong = new byte[] { 42, 0, 0, 0 }.Concat(zone.Receive(ref from)).ToArray();
                zone.Send(pong, pong.Length, from);
            });

            // Stats are read as soon as this returns, so it has to have waited for the answer and
            // given up on Silent.
            zones.CollectStats();

            string[] lines = Stats(zones);
            Assert.Contains(String.Format("127.0.0.1\t{0}\t42\t1\tAnswers\tup", pingPort - 1), lines);
            Assert.Contains(String.Format("127.0.0.1\t{0}\t100\t1\tSilent\tdown", pingPort + 1), lines);
            Assert.Contains("Failed to connect to Silent", Logged());
        }

        private string Logged()
        {
            lock (log)
            {
                return log.ToString();
            }
        }

        /// <summary>
        /// Checks, then sleeps 50 ms, until the condition holds; past the deadline it still checks
        /// once more before returning false.
        /// </summary>
        private static bool WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        private static bool Bound(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == port);
        }

        private static ZoneListener StartZones()
        {
            ZoneListener zones = new ZoneListener();
            zones.Start();
            Assert.True(WaitFor(() => Bound(ZoneListener.ZONE_PORT)));
            return zones;
        }

        private static ClientListener StartClients(ZoneListener zones)
        {
            ClientListener clients = new ClientListener(zones);
            clients.Start();
            Assert.True(WaitFor(() => Bound(ClientListener.CLIENT_PORT)));
            return clients;
        }

        private static Zone ZoneAt(int port, string name, string password, string description)
        {
            // Stats lines show these as address, port, 100, 1, name and description, so columns
            // three and four tell whether a zone kept them.
            return new Zone(new IPEndPoint(IPAddress.Loopback, port), 100, 1, 134, name, password, description);
        }

        private static byte[] Registration(string name, string password, ushort players, string description)
        {
            // Port word at 4, players word at 6, name from 14, password from 46, description from
            // 94, then one zero byte: "first" gives 100 bytes, byte 99 zero. BitConverter uses the
            // machine's byte order.
            byte[] packet = new byte[95 + description.Length];
            BitConverter.GetBytes((ushort)5000).CopyTo(packet, 4);
            BitConverter.GetBytes(players).CopyTo(packet, 6);
            Encoding.Latin1.GetBytes(name).CopyTo(packet, 14);
            Encoding.Latin1.GetBytes(password).CopyTo(packet, 46);
            Encoding.Latin1.GetBytes(description).CopyTo(packet, 94);
            return packet;
        }

        private static string[] Stats(ZoneListener zones)
        {
            string file = Path.GetTempFileName();
            zones.WriteStats(file);
            string[] lines = File.ReadAllLines(file);
            File.Delete(file);
            return lines;
        }

        private static string Text(Message msg)
        {
            // Latin-1 maps each byte to one character, so names inside a binary packet show as
            // plain substrings.
            return Encoding.Latin1.GetString(msg.ToArray());
        }

        // A game client: connects to 4990, sends each request reliably, and returns the first message that comes back
        private static Message Download(params byte[][] requests)
        {
            UdpClient udp = new UdpClient("127.0.0.1", ClientListener.CLIENT_PORT);
            // Receive waits at most 500 ms, so the loop often flushes queued packets and lets
            // NextOut resend unacknowledged ones.
            udp.Client.ReceiveTimeout = 500;
            Core core = new Core(ConnectionMode.Ctos, EncryptionType.VIE);
            core.SendConnection(EncryptionType.VIE);
            bool requested = false;
            DateTime end = DateTime.Now.AddSeconds(10);
            try
            {
                while (DateTime.Now < end)
                {
                    // The requests wait for the 0x02 reply that sets Connected, then go out once
                    // with sequence numbers 0, 1 and on.
                    if (!requested && core.State == ConnectionState.Connected)
                    {
                        foreach (byte[] request in requests)
                        {
                            core.SendReliable(new Message(request));
                        }
                        requested = true;
                    }
                    Message received = core.NextIn();
                    if (received != null)
                    {
                        core.SendDisconnect();
                    }
                    for (Message outgoing = core.NextOut(); outgoing != null; outgoing = core.NextOut())
                    {
                        udp.Send(outgoing.ToArray(), outgoing.Length);
                    }
                    if (received != null)
                    {
                        return received;
                    }
                    // A receive timeout throws SocketException, swallowed so the loop tries again
                    // until ten seconds pass and null is returned.
                    try
                    {
                        IPEndPoint from = null;
                        core.NewMessage(new Message(udp.Receive(ref from)));
                    }
                    catch (SocketException)
                    {
                    }
                }
                return null;
            }
            finally
            {
                udp.Close();
            }
        }
    }
}
