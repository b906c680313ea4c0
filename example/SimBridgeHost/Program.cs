// A short host that does SimHub's part and no more: it creates the PluginManager stand-in with the
// telemetry of a running game, loads TaltavioPlugin, shows its settings page and feeds it about 60
// updates a second until the window closes. WPF runs on Windows only.
using System;
using System.IO;
using System.Threading;
using System.Windows;
using GameReaderCommon;
using SimHub.Plugins;
using Taltavio.PluginSimBridge;

namespace SimBridgeHost
{
    /// <summary>
    /// Main builds the manager, the plug-in and its window on the STA thread, while a second thread
    /// feeds telemetry and DataUpdate calls; the running flag is the only link between closing the
    /// window and stopping that thread.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Volatile, so the update thread sees the false written on the UI thread when the window
        /// closes rather than a cached true.
        /// </summary>
        private static volatile bool running = true;

        /// <summary>
        /// WPF requires a single-threaded apartment on the thread that creates and runs its
        /// windows.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Sends log4net output, including SimHub.Logging, to the console.
            log4net.Config.BasicConfigurator.Configure();
            PluginManager manager = new PluginManager(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData"));
            // The dashboards and the tick-0 telemetry are in place before Init, so whatever Init
            // reads already exists.
            AddDashboards(manager);
            SetTelemetry(manager, 0);

            // OnExplicitShutdown keeps the dispatcher alive after the window closes, so End can
            // still run on it; only app.Shutdown ends Run.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // PluginManager is assigned before Init, as SimHub does.
            TaltavioPlugin plugin = new TaltavioPlugin { PluginManager = manager };
            plugin.Init(manager);
            Window window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Icon = plugin.PictureIcon,
                Width = 1000,
                Height = 700,
                Content = plugin.GetWPFSettingsControl(manager),
            };

            // The thread is not a background thread, so the process waits for its loop to finish.
            Thread updates = new Thread(() =>
            {
                // At 16 ms a tick, tick * 16 stands in for the elapsed milliseconds in
                // SetTelemetry.
                for (int tick = 0; running; tick++)
                {
                    SetTelemetry(manager, tick);
                    GameData data = new GameData { GameName = "IRacing", GameRunning = true, OldData = new object(), NewData = new object() };
                    plugin.DataUpdate(manager, ref data);
                    // 1000 / 16 gives about 62 updates a second, fewer when DataUpdate takes time.
                    Thread.Sleep(16);
                }
                // The last update has returned: the plug-in can end on the UI thread.
                app.Dispatcher.BeginInvoke(new Action(() =>
                {
                    plugin.End(manager);
                    app.Shutdown();
                }));
            });
            // Closing only clears the flag; the loop finishes its current tick before it queues
            // End and Shutdown.
            window.Closed += (s, e) => running = false;
            updates.Start();
            // Blocks until app.Shutdown runs from the queued action.
            app.Run(window);
        }

        /// <summary>Two dashboards in the host's DashTemplates folder, one of them a favourite.</summary>
        private static void AddDashboards(PluginManager manager)
        {
            string folder = manager.GetCommonStoragePath("DashTemplates");
            // Files are written only when the folder is missing, so later runs keep any edits made
            // to them.
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "Race.djson"), "{ \"Screens\": [ \"Main\", \"Timing\", \"Tyres\" ] }");
                File.WriteAllText(Path.Combine(folder, "Idle.djson"), "{ \"Screens\": [ \"Clock\" ] }");
                File.WriteAllText(manager.GetCommonStoragePath("DashStudioSettings_2.json"), "{ \"Favorites\": [ \"Race\" ] }");
            }
        }

        /// <summary>What a running game reports: a car lapping with its revs climbing and falling.</summary>
        private static void SetTelemetry(PluginManager manager, int tick)
        {
            // Rpm climbs 40 a tick from 4000 to 7960, then drops back: tick 50 gives 6000, tick
            // 100 gives 4000 again.
            double rpm = 4000 + (tick * 40) % 4000;
            // The lap time wraps every 5625 ticks (90 s).
            TimeSpan lap = TimeSpan.FromMilliseconds(tick * 16 % 90000);
            string[] doubles =
            {
                "Brake", "Clutch", "ERSPercent", "BrakeBias", "CarSettings_RPMShiftLight1", "CarSettings_RPMShiftLight2",
                "BrakeTemperatureFrontLeft", "BrakeTemperatureFrontRight", "BrakeTemperatureRearLeft", "BrakeTemperatureRearRight",
                "TyrePressureFrontLeft", "TyrePressureFrontRight", "TyrePressureRearLeft", "TyrePressureRearRight",
                "TyreTemperatureFrontLeft", "TyreTemperatureFrontRight", "TyreTemperatureRearLeft", "TyreTemperatureRearRight",
                "TyreWearFrontLeft", "TyreWearFrontRight", "TyreWearRearLeft", "TyreWearRearRight",
            };
            // Paired by index with doubles (22 each); the loop runs over doubles.Length, so values
            // must be at least as long.
            double[] values = { 0, 0, 60, 56.3, 0.8, 0.95, 420, 425, 380, 385, 27, 27, 26, 26, 85, 86, 82, 83, 97, 96, 98, 98 };
            for (int i = 0; i < doubles.Length; i++)
            {
                manager.SetPropertyValue("DataCorePlugin.GameData.NewData." + doubles[i], values[i]);
            }
            string[] ints = { "ABSActive", "TCActive", "DRSEnabled", "DRSAvailable", "IsInPit", "IsInPitLane", "PitLimiterOn",
                "Flag_Yellow", "Flag_Green", "Flag_White", "Flag_Blue", "Flag_Black", "Flag_Checkered", "TCLevel", "ABSLevel" };
            foreach (string name in ints)
            {
                // Every flag and level reads 0: nothing active, no flag shown.
                manager.SetPropertyValue("DataCorePlugin.GameData.NewData." + name, 0);
            }
            // The gear is text that steps through 1..6 every 120 ticks: tick 600 gives 6, and tick
            // 720 gives 1.
            manager.SetPropertyValue("DataCorePlugin.GameData.Gear", (1 + tick / 120 % 6).ToString());
            // Speed follows the revs: 4000 rpm gives 100 km/h, 7960 gives 199.
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.SpeedKmh", rpm / 40);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Rpms", rpm);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.MaxRpm", 8000.0);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.CarSettings_RedLineDisplayedPercent", 95.0);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Throttle", 100.0);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.WaterTemperature", 90.0);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Fuel", 40.0);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.MaxFuel", 60.0);
            manager.SetPropertyValue("DataCorePlugin.Computed.Fuel_LitersPerLap", 2.35);
            manager.SetPropertyValue("PersistantTrackerPlugin.SessionBestLiveDeltaSeconds", -0.25);
            // The lap number advances on the same tick the lap time wraps: tick 5625 gives 1 +
            // 90000 / 90000 = 2.
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.CurrentLap", 1 + tick * 16 / 90000);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.TotalLaps", 20);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Position", 3);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.CurrentLapTime", lap);
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.LastLapTime", TimeSpan.FromSeconds(91.234));
            manager.SetPropertyValue("DataCorePlugin.GameData.NewData.BestLapTime", TimeSpan.FromSeconds(90.512));
        }
    }
}
