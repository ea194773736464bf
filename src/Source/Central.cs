/*
 * Runs the directory server process. It opens the file and console logs, then starts the zone
 * listener (only when ListenForZones is nonzero) and the client listener. It merges zones from a
 * startup file and arms two one-shot timers whose handlers rearm them. The stats timer pings
 * listed zones and rewrites the stats file every StatsRefresh minutes. The download timer, set up
 * only when DownloadPeers is nonzero, reloads the startup file and fetches one peer's zone list
 * every DownloadEvery minutes. All parts share the single ZoneListener, whose zone table is the
 * state they read and write.
 */
using System;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Collections.Generic;
using System.Timers;
using System.Threading;

using Subspace.Net2.Logging;

namespace Central
{
    class Central
    {
        //
        // Statistics Collection
        //
        
        private static System.Timers.Timer StatsTimer = new System.Timers.Timer();

        //
        // Main
        //

        [STAThread]
        static void Main(string[] args)
        {

            Console.WriteLine("Central v{0} Copyright (C) 2009 Jordan Vale", Assembly.GetExecutingAssembly().GetName().Version);
            Console.WriteLine("This program comes with ABSOLUTELY NO WARRANTY.");
            Console.WriteLine("This is free software, and you are welcome to redistribute it");
            Console.WriteLine("under certain conditions.");
            Console.WriteLine("");

            
            Logger.LoggingEnabled = true;
            // Detail levels come from settings; both logs stay open until the finally block below
            // closes them.
            Logger.OpenLog("LogFile", ConfigurationManager.AppSettings["LogFile"], ConfigurationManager.AppSettings["LogFileDetail"]);
            Logger.OpenLog("Console", Console.Out, ConfigurationManager.AppSettings["ConsoleDetail"]);



            try
            {
                // The listener is created even when zone listening is off, because the client
                // listener, the startup list and the downloader all use its zone table.
                zlistner = new ZoneListener();
                if (Int32.Parse(ConfigurationManager.AppSettings["ListenForZones"]) != 0)
                {
                    zlistner.Start();
                }

                clistner = new ClientListener(zlistner);
                clistner.Start();

                StatsTimer.Elapsed += new ElapsedEventHandler(StatsTimer_Elapsed);
                // AutoReset is off and the handler restarts the timer, so a slow collection never
                // overlaps the next one; the gap is counted from the end of each run.
                StatsTimer.AutoReset = false;
                // StatsRefresh is in minutes: a value of 5 gives 300000 ms.
                StatsTimer.Interval = 60000 * Int32.Parse(ConfigurationManager.AppSettings["StatsRefresh"]);

                StatsTimer.Start();

                
                // Load static zone list from file
                zlistner.AddZones(GetStartupList());

                //
                // Periodically download the zonelists of other servers (probably main directory servers)
                //

                PeriodicDownload.Elapsed += new ElapsedEventHandler(PeriodicDownload_Elapsed);
                PeriodicDownload.AutoReset = false;
                
                if (Int32.Parse(ConfigurationManager.AppSettings["DownloadPeers"]) != 0)
                {
                    PeriodicDownload.Interval = 60000 * Int32.Parse(ConfigurationManager.AppSettings["DownloadEvery"]);
                
                    zdownloader = new ZoneDownloader(zlistner);

                    // Only intervals below 6000 ms, such as a DownloadEvery of 0, are raised to
                    // 300000 ms (five minutes).
                    if (PeriodicDownload.Interval < 60 * 100)
                    {
                        PeriodicDownload.Interval = 5 * 60 * 1000;
                    }

                    PeriodicDownload.Start();

                    // The first download runs at once; later ones come from the timer.
                    StartDownload();
                }

                // The listeners and timers work on their own threads, so Main only has to keep the
                // process alive.
                while (true)
                {
                    Thread.Sleep(10000);
                }
            }
            finally
            {
                Logger.CloseLog("LogFile");
                Logger.CloseLog("Console");
            }
        }

        /// <summary>
        /// Builds zones from the StartupFile setting, one per line as
        /// name|address|port|description. Every line must have at least four fields and a parsable
        /// address and port. Each zone gets a player count of 100, scores of 1, a fixed server
        /// version and an empty password. A missing file yields an empty list.
        /// </summary>
        private static IList<Zone> GetStartupList()
        {
            Logger.Log('I', "Central", "Reloading Startup List...");
            List<Zone> staticZoneList = new List<Zone>();

            if (!File.Exists(ConfigurationManager.AppSettings["StartupFile"]))
            {
                return staticZoneList;
            }

            string[] Lines = File.ReadAllLines(ConfigurationManager.AppSettings["StartupFile"]);

            int Count = 0; 

            foreach (string Line in Lines)
            {
                Count++;
                string[] l = Line.Split('|');
                System.Net.IPEndPoint location = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(l[1]), Int32.Parse(l[2]));

                Zone LineZone = new Zone(location, 100, 1, 134, l[0], "", l[3]);

                staticZoneList.Add(LineZone);
            }

            Logger.Log('I', "Central", "Loaded {0} zones from {1}", Count, ConfigurationManager.AppSettings["StartupFile"]);
            
            return staticZoneList;
        }

        /// <summary>
        /// Runs on a timer thread. It refreshes player counts by pinging each zone, writes the
        /// table to StatsFile, then rearms the one-shot timer.
        /// </summary>
        static void StatsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            zlistner.CollectStats();

            zlistner.WriteStats(ConfigurationManager.AppSettings["StatsFile"]);

            StatsTimer.Start();
        }

        //
        // Zone Downloader (Peers)
        //

        private static System.Timers.Timer PeriodicDownload = new System.Timers.Timer();
        private static ZoneDownloader zdownloader;

        /// <summary>
        /// Re-adding the startup list replaces same-name entries whose stored password is empty, so
        /// those zones go back to 100 players until the next stats run updates them.
        /// </summary>
        static void PeriodicDownload_Elapsed(object sender, ElapsedEventArgs e)
        {
            zlistner.AddZones(GetStartupList());
            
            StartDownload();
            PeriodicDownload.Start();
        }

        /// <summary>
        /// ZoneDownloader.Start throws InvalidOperationException while an earlier download is still
        /// running.
        /// </summary>
        private static void StartDownload() 
        {
            zdownloader.Start();
        }

        //
        // Main Zone Reciever
        //
        private static ZoneListener zlistner ;

        //
        // Main Client Listenr
        //
        private static ClientListener clistner ;
    }
}
