/*
 * Turns SimHub's per-update game data into integer telemetry fields and manages the connections to
 * Taltavio's USB devices. DataUpdate reads SimHub properties and stores them in the shared static
 * DataStruct records, split into a 60 Hz group and three 10 Hz groups, using per-game branches on
 * the game name. Each device has an interface object held in a static field of MyGameData: the
 * object is created when the device's settings tab is enabled, checked by a background libusb
 * polling thread, and ended on shutdown. Init runs first: it loads the saved settings, starts the
 * polling thread and registers the SimHub actions. GetWPFSettingsControl then builds the settings
 * UI and the interfaces. End copies the UI state back into the settings, saves them, stops the
 * polling loop and ends each interface.
 */
using GameReaderCommon;
using SimHub.Plugins;
using System;
using System.Threading;
using System.Collections.Generic;
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Media;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.LibUsbNative.Interop.Windows;
using SimHub.LibUsbNative.Interop;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// SimHub plugin that exports telemetry, provides a WPF settings page and registers dashboard
    /// actions; its device interfaces live in static MyGameData fields, so the polling thread, the
    /// UI handlers and the actions all share them.
    /// </summary>
    [PluginDescription("Send vehicle telemetry data to Taltavio device.")]
    [PluginAuthor("Taltavio")]
    [PluginName("Taltavio SimBridge")]

    public class TaltavioPlugin : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Keeps the UsbCheck polling loop running; End clears it, and the loop stops after its
        /// current pass, which can include a 2-second sleep.
        /// </summary>
        private bool UsbCheck_flag = true;
        /// <summary>
        /// The game name from the latest DataUpdate; the per-game branches below compare it against
        /// exact SimHub game names such as "AssettoCorsa" or "F12021".
        /// </summary>
        private string curGame;

        // Instance of the current plugin manager
        public PluginManager PluginManager { get; set; }
        /// <summary>
        /// Created by GetWPFSettingsControl and passed by ref into every device interface; End sets
        /// it back to null after shutting it down.
        /// </summary>
        public SettingsControl SettingsControl;

        /// <summary>
        /// Runs on every SimHub data update. While a game runs and both snapshots exist, it copies
        /// the current values into the DataStruct groups; otherwise it only clears four flags.
        /// Every property is unboxed with an exact type cast (double, int, float, byte or
        /// TimeSpan), so each cast must match the type SimHub stores for that property.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // Stored in a field before anything else, because all the game-specific branches below
            // depend on it.
            curGame = data.GameName;
            // Published in shared state so other parts of the plugin can tell whether a game is
            // running.
            MyGameData.GameRunning = data.GameRunning;

            // When no game runs, the else branch clears only the yellow, green, white and blue
            // flags; every other field keeps its last value.
            if (data.GameRunning)
            {
                // Both the old and new snapshots are required, so the first update of a session,
                // when one of them is missing, writes nothing.
                if (data.OldData != null && data.NewData != null)
                {
                    // Get the gear value from SimHub's properties
                    string gearString = (string)pluginManager.GetPropertyValue("DataCorePlugin.GameData.Gear");
                    // Neutral and any unparsable gear both map to 0, so the device cannot tell
                    // them apart.
                    uint gearInt = 0U;

                    // SimHub reports gear as text: "N" becomes 0, "R" becomes 15, and numeric text
                    // is parsed, so "3" is sent as 3.
                    switch (gearString)
                    {
                        case "N":
                            gearInt = 0U;
                            break;
                        case "R":
                            gearInt = 15U;
                            break;
                        default:
                            {
                                // Covers every gear string other than "N" and "R", including empty
                                // text; text that is not an integer falls back to 0.
                                if (int.TryParse(gearString, out int parsedGear))
                                {
                                    gearInt = (uint)parsedGear;
                                }
                                else
                                {
                                    gearInt = 0U;
                                }
                                break;
                            }
                    }

                    // The 60 Hz group holds the fast-changing values: gear, speed, rpm, pedals,
                    // driver-aid states, the millisecond part of the lap time, tyre temperatures
                    // and the live delta.
                    DataStruct.GameData_60Hz.data.gear = gearInt;
                    // The double-to-uint casts truncate, so a speed of 123.9 km/h is sent as 123.
                    DataStruct.GameData_60Hz.data.speed = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.SpeedKmh");
                    DataStruct.GameData_60Hz.data.rpm = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Rpms");
                    // SimHub exposes these driver-aid flags as ints; they are stored unchanged as
                    // 0 or non-zero.
                    DataStruct.GameData_60Hz.data.abs_running = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.ABSActive");
                    DataStruct.GameData_60Hz.data.tc_running = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TCActive");
                    DataStruct.GameData_60Hz.data.drs_actived = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.DRSEnabled");
                    DataStruct.GameData_60Hz.data.drs_allowed = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.DRSAvailable");
                    // The lap time is split across two groups: the millisecond part goes to the 60
                    // Hz group, and the seconds and minutes go to the 10 Hz group below.
                    TimeSpan CurrentLapTime = (TimeSpan)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.CurrentLapTime");
                    // TimeSpan.Milliseconds is only the 0–999 component: for a lap time of
                    // 1:23.456 this stores 456, while 23 and 1 are stored further down.
                    DataStruct.GameData_60Hz.data.curr_time_ms = (uint)CurrentLapTime.Milliseconds;
                    // Each pedal reading is halved before truncation, so a throttle of 100 is sent
                    // as 50 and a reading of 37 as 18.
                    DataStruct.GameData_60Hz.data.gas = (uint)((double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Throttle") / 2);
                    DataStruct.GameData_60Hz.data.brake = (uint)((double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Brake") / 2);
                    DataStruct.GameData_60Hz.data.clutch = (uint)((double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Clutch") / 2);

                    // rFactor 2 tyre temperatures are capped at 1023 per wheel: a reading of 1100
                    // is sent as 1023, and 85.7 is sent as 85. Other games send the value without
                    // a cap.
                    if (curGame == "RFactor2")
                    {
                        uint fl_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontLeft");
                        uint fr_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontRight");
                        uint rl_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearLeft");
                        uint rr_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearRight");

                        // The cap is tested on the value already truncated to uint; below the cap,
                        // the property is read a second time and cast again.
                        if (fl_temp >= 1023)
                        {
                            DataStruct.GameData_60Hz.data.fl_tire_temp = 1023U;
                        }
                        else
                        {
                            DataStruct.GameData_60Hz.data.fl_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontLeft");
                        }

                        if (fr_temp >= 1023)
                        {
                            DataStruct.GameData_60Hz.data.fr_tire_temp = 1023U;
                        }
                        else
                        {
                            DataStruct.GameData_60Hz.data.fr_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontRight");
                        }

                        if (rl_temp >= 1023)
                        {
                            DataStruct.GameData_60Hz.data.rl_tire_temp = 1023U;
                        }
                        else
                        {
                            DataStruct.GameData_60Hz.data.rl_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearLeft");
                        }

                        if (rr_temp >= 1023)
                        {
                            DataStruct.GameData_60Hz.data.rr_tire_temp = 1023U;
                        }
                        else
                        {
                            DataStruct.GameData_60Hz.data.rr_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearRight");
                        }
                    }
                    else
                    {
                        DataStruct.GameData_60Hz.data.fl_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontLeft");
                        DataStruct.GameData_60Hz.data.fr_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureFrontRight");
                        DataStruct.GameData_60Hz.data.rl_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearLeft");
                        DataStruct.GameData_60Hz.data.rr_tire_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreTemperatureRearRight");
                    }

                    // The session-best live delta is sent in hundredths of a second, offset by
                    // 32768 so that negative deltas stay positive: -0.35 s becomes 32733, and
                    // +1.20 s becomes 32888.
                    DataStruct.GameData_60Hz.data.performance = (uint)((double)pluginManager.GetPropertyValue("PersistantTrackerPlugin.SessionBestLiveDeltaSeconds") * 100 + 32768);

                    // The 10 Hz group 1 holds lap counts, lap times split into parts, engine
                    // temperature, position, car count, flags and tyre wear.
                    DataStruct.GameData_10Hz_1.data.finish_lap = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.CurrentLap");
                    DataStruct.GameData_10Hz_1.data.total_lap = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TotalLaps");
                    // Seconds and Minutes are TimeSpan components, so hours are dropped; a
                    // 1:02:03.5 time sends minute 2 and second 3.
                    DataStruct.GameData_10Hz_1.data.curr_time_sec = (uint)CurrentLapTime.Seconds;
                    DataStruct.GameData_10Hz_1.data.curr_time_min = (uint)CurrentLapTime.Minutes;
                    // Last and best lap times use the same split as the current lap: minutes,
                    // seconds and the millisecond part, each in its own field.
                    TimeSpan LastLapTime = (TimeSpan)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.LastLapTime");
                    TimeSpan BestLapTime = (TimeSpan)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BestLapTime");
                    DataStruct.GameData_10Hz_1.data.last_time_sec = (uint)LastLapTime.Seconds;
                    DataStruct.GameData_10Hz_1.data.last_time_ms = (uint)LastLapTime.Milliseconds;
                    DataStruct.GameData_10Hz_1.data.last_time_min = (uint)LastLapTime.Minutes;
                    DataStruct.GameData_10Hz_1.data.best_time_sec = (uint)BestLapTime.Seconds;
                    DataStruct.GameData_10Hz_1.data.best_time_ms = (uint)BestLapTime.Milliseconds;
                    DataStruct.GameData_10Hz_1.data.best_time_min = (uint)BestLapTime.Minutes;
                    // The water temperature from SimHub is truncated and sent as engine
                    // temperature.
                    DataStruct.GameData_10Hz_1.data.engine_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.WaterTemperature");
                    DataStruct.GameData_10Hz_1.data.pos = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Position");

                    // The field-size count is read only for the two Assetto Corsa titles, from
                    // their raw static info; for other games total_car keeps its earlier value.
                    if (curGame == "AssettoCorsa" || curGame == "AssettoCorsaCompetizione")
                    {
                        DataStruct.GameData_10Hz_1.data.total_car = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.StaticInfo.NumCars");
                    }

                    // The 10 Hz group 2 holds brake temperatures, TC and ABS levels, fuel, ERS
                    // values, fuel mix and the pit-limiter indicator.
                    DataStruct.GameData_10Hz_2.data.fl_brake_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BrakeTemperatureFrontLeft");
                    DataStruct.GameData_10Hz_2.data.fr_brake_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BrakeTemperatureFrontRight");
                    DataStruct.GameData_10Hz_2.data.rl_brake_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BrakeTemperatureRearLeft");
                    DataStruct.GameData_10Hz_2.data.rr_brake_temp = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BrakeTemperatureRearRight");
                    DataStruct.GameData_10Hz_2.data.tc = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TCLevel");
                    DataStruct.GameData_10Hz_2.data.abs = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.ABSLevel");
                    // Fuel is truncated to whole units, so 12.8 is sent as 12.
                    DataStruct.GameData_10Hz_2.data.fuel = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Fuel");

                    // Assetto Corsa's raw KERS charge is a float that is scaled by 100, so 0.5
                    // becomes 50. Other games use SimHub's ERSPercent directly.
                    if (curGame == "AssettoCorsa")
                    {
                        DataStruct.GameData_10Hz_2.data.ers_energy = (uint)((float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.KersCharge") * 100);
                    }
                    else
                    {
                        DataStruct.GameData_10Hz_2.data.ers_energy = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.ERSPercent");
                    }

                    DataStruct.GameData_60Hz.data.abs_running = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.ABSActive");
                    DataStruct.GameData_60Hz.data.tc_running = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TCActive");
                    DataStruct.GameData_60Hz.data.drs_actived = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.DRSEnabled");
                    DataStruct.GameData_60Hz.data.drs_allowed = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.DRSAvailable");


                    // The in-pit and in-pit-lane flags are combined with a bitwise OR, so either
                    // one being 1 counts as in pit.
                    uint IsInPit = (uint)((int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.IsInPit") | (int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.IsInPitLane"));
                    // Read here, on the data thread, so that only the checkbox test needs to run
                    // on the UI thread.
                    uint PitLimiterOn = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.PitLimiterOn");

                    // The settings checkboxes are WPF objects and may only be read on the UI
                    // thread, so this step waits there synchronously. It uses SettingsControl,
                    // which GetWPFSettingsControl creates.
                    System.Windows.Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
                    {
                        // The pit-limiter indicator is 1 if the limiter is on and the "pit limiter
                        // on" option is checked, or if the car is in the pit and the "in pit lane"
                        // option is checked. The options come from the XF1S tab.
                        if ((SettingsControl.xf1s_pitlimiteron.IsChecked.Value && PitLimiterOn == 1) || (SettingsControl.xf1s_inpitlane.IsChecked.Value && IsInPit == 1))
                        {
                            DataStruct.GameData_10Hz_2.data.pit_limiter = 1;
                        }
                        else
                        {
                            DataStruct.GameData_10Hz_2.data.pit_limiter = 0;
                        }
                    }));

                    // The race flags are SimHub ints stored unchanged; when no game runs, the else
                    // branch clears four of them.
                    DataStruct.GameData_10Hz_1.data.yellow_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Yellow");
                    DataStruct.GameData_10Hz_1.data.green_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Green");
                    DataStruct.GameData_10Hz_1.data.white_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_White");
                    DataStruct.GameData_10Hz_1.data.blue_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Blue");
                    DataStruct.GameData_10Hz_1.data.black_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Black");
                    DataStruct.GameData_10Hz_1.data.chequered_flag = (uint)(int)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Checkered");

                    // The 10 Hz group 3 holds tyre pressures, tank capacity, fuel per lap, brake
                    // and differential bias, maximum rpm and the F1-only ERS mode and pit speed
                    // limit.
                    DataStruct.GameData_10Hz_3.data.fl_tire_press = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyrePressureFrontLeft");
                    DataStruct.GameData_10Hz_3.data.fr_tire_press = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyrePressureFrontRight");
                    DataStruct.GameData_10Hz_3.data.rl_tire_press = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyrePressureRearLeft");
                    DataStruct.GameData_10Hz_3.data.rr_tire_press = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyrePressureRearRight");
                    // MaxFuel is the tank capacity, sent in whole units.
                    DataStruct.GameData_10Hz_3.data.total_fuel = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.MaxFuel");

                    // Fuel per lap is sent in tenths: 2.5 per lap becomes 25. ACC uses the raw
                    // graphics float; every other game uses SimHub's computed double.
                    if (curGame == "AssettoCorsaCompetizione")
                    {
                        DataStruct.GameData_10Hz_3.data.fuel_lap_cons = (uint)((float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Graphics.FuelXLap") * 10);
                    }
                    else if (curGame == "AssettoCorsa")
                    {
                        DataStruct.GameData_10Hz_3.data.fuel_lap_cons = (uint)((double)pluginManager.GetPropertyValue("DataCorePlugin.Computed.Fuel_LitersPerLap") * 10);
                    }
                    else
                    {
                        DataStruct.GameData_10Hz_3.data.fuel_lap_cons = (uint)((double)pluginManager.GetPropertyValue("DataCorePlugin.Computed.Fuel_LitersPerLap") * 10);
                    }

                    // Tyre wear has three sources: Assetto Corsa raw physics floats, the fixed
                    // value 101 for ACC, and SimHub's generic wear properties for everything else.
                    if (curGame == "AssettoCorsa")
                    {
                        DataStruct.GameData_10Hz_1.data.fl_tire_wear = (uint)(float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.TyreWear01");
                        DataStruct.GameData_10Hz_1.data.fr_tire_wear = (uint)(float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.TyreWear02");
                        DataStruct.GameData_10Hz_1.data.rl_tire_wear = (uint)(float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.TyreWear03");
                        DataStruct.GameData_10Hz_1.data.rr_tire_wear = (uint)(float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.Physics.TyreWear04");
                    }
                    else if (curGame == "AssettoCorsaCompetizione")
                    {
                        // ACC always sends 101, which lies just above 100.
                        DataStruct.GameData_10Hz_1.data.fl_tire_wear = 101;
                        DataStruct.GameData_10Hz_1.data.fr_tire_wear = 101;
                        DataStruct.GameData_10Hz_1.data.rl_tire_wear = 101;
                        DataStruct.GameData_10Hz_1.data.rr_tire_wear = 101;
                    }
                    else
                    {
                        DataStruct.GameData_10Hz_1.data.fl_tire_wear = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreWearFrontLeft");
                        DataStruct.GameData_10Hz_1.data.fr_tire_wear = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreWearFrontRight");
                        DataStruct.GameData_10Hz_1.data.rl_tire_wear = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreWearRearLeft");
                        DataStruct.GameData_10Hz_1.data.rr_tire_wear = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.TyreWearRearRight");
                    }

                    // Brake bias is moved so that 50 becomes 0, then clamped to ±25 and packed as
                    // tenths around 250, which gives 0 to 500. For example, 56 gives 6, then 60,
                    // then 310.
                    double brake_bias = (double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.BrakeBias") - 50;

                    // A raw reading of 0 (shifted to -50) is replaced by 25.1, which packs to 501,
                    // just outside the 0–500 range that the clamp produces.
                    if (brake_bias == -50)
                    {
                        brake_bias = 25.1;
                    }
                    else if (brake_bias > 25)
                    {
                        // Readings above 75 are sent as 75, which packs to 500.
                        brake_bias = 25;
                    }
                    else if (brake_bias < -25)
                    {
                        // Readings between 1 and 25 are sent as 25, which packs to 0.
                        brake_bias = -25;
                    }

                    // The value is truncated after scaling, so a bias of 55.67 gives 5.67, then
                    // 56, then 306.
                    DataStruct.GameData_10Hz_3.data.brake_bias = (uint)(brake_bias * 10) + 250;

                    // The differential value is read from the F1 2018–2022 raw setup packet; other
                    // games receive 501, the same value a zero reading produces.
                    if (curGame == "F12018" || curGame == "F12019" || curGame == "F12020" || curGame == "F12021" || curGame == "F12022")
                    {
                        // The setup value, a percentage read as a byte, is sent relative to 50
                        // and packed like brake bias, with the same clamp.
                        double diff_bias = (byte)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarSetup.m_onThrottle") - 50;

                        // Same rule as brake bias: a raw 0 packs to 501, and other values are
                        // clamped to ±25 around 50.
                        if (diff_bias == -50)
                        {
                            diff_bias = 25.1;
                        }
                        else if (diff_bias > 25)
                        {
                            diff_bias = 25;
                        }
                        else if (diff_bias < -25)
                        {
                            diff_bias = -25;
                        }

                        // For example, an on-throttle setting of 60 gives 10, then 100, then 350.
                        DataStruct.GameData_10Hz_3.data.diff_bias = (uint)(diff_bias * 10) + 250;
                    }
                    else
                    {
                        // 501 is above the 0–500 range that the packing produces.
                        DataStruct.GameData_10Hz_3.data.diff_bias = 501;
                    }

                    // The maximum rpm is sent as a truncated whole number.
                    DataStruct.GameData_10Hz_3.data.max_rpm = (uint)(double)pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.MaxRpm");

                    // F1 2018–2022 raw packets also supply ERS mode, ERS used this lap, fuel mix,
                    // the differential value and the pit speed limit. These fields keep their last
                    // values in other games.
                    if (curGame == "F12018" || curGame == "F12019" || curGame == "F12020" || curGame == "F12021" || curGame == "F12022")
                    {
                        // The ERS deploy mode and fuel mix are raw byte values and are stored
                        // unchanged.
                        DataStruct.GameData_10Hz_3.data.ers_mode = (byte)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployMode");
                        // The raw ERS energy deployed this lap is truncated before the integer
                        // arithmetic below.
                        uint m_ersDeployedThisLap = (uint)(float)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarStatusData.m_ersDeployedThisLap");
                        // Sent as the percentage remaining of a 4,000,000 budget: 1,000,000
                        // deployed gives 100 − 25 = 75. The division is integer division, so
                        // fractions of a percent are dropped.
                        DataStruct.GameData_10Hz_2.data.ers_deployed_lap = 100 - (m_ersDeployedThisLap * 100 / 4000000);
                        DataStruct.GameData_10Hz_2.data.fuel_mix = (byte)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarStatusData.m_fuelMix");

                        double diff_bias = (byte)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PlayerCarSetup.m_onThrottle") - 50;

                        if (diff_bias == -50)
                        {
                            diff_bias = 25.1;
                        }
                        else if (diff_bias > 25)
                        {
                            diff_bias = 25;
                        }
                        else if (diff_bias < -25)
                        {
                            diff_bias = -25;
                        }

                        DataStruct.GameData_10Hz_3.data.diff_bias = (uint)(diff_bias * 10) + 250;

                        // The pit speed limit comes from the session packet as a byte.
                        DataStruct.GameData_10Hz_3.data.pit_speed_limit = (byte)pluginManager.GetPropertyValue("DataCorePlugin.GameRawData.PacketSessionData.m_pitSpeedLimit");
                    }
                }
            }
            else
            {
                // The white and chequered flags stay as they were when the game stopped.
                DataStruct.GameData_10Hz_1.data.yellow_flag = 0U;
                DataStruct.GameData_10Hz_1.data.green_flag = 0U;
                DataStruct.GameData_10Hz_1.data.white_flag = 0U;
                DataStruct.GameData_10Hz_1.data.blue_flag = 0U;
            }
        }

        // Called at plugin manager stop, close/dispose anything needed here
        public void End(PluginManager pluginManager)
        {
            // Stops the UsbCheck loop; it exits after its current pass.
            UsbCheck_flag = false;

            // The UI state is copied back only if the settings page was ever created, and each
            // device's values are copied only while that device's interface exists.
            if (SettingsControl != null)
            {
                // The XF1P values come from the pro dashboard controls: brightness, idle options,
                // brightness steps, FPS index and dithering.
                if (MyGameData.dash != null)
                {
                    MyGameData.Settings.dash_brightness = (int)SettingsControl.dash_screen_brightness_slider.Value;
                    // The dashboard choices are saved as indexes into the combo box list. IndexOf
                    // gives -1 when the selected dashboard is not in the list.
                    MyGameData.Settings.dash_id = ((List<GraphicalDashItem>)SettingsControl.xf1p_dash_comboBox.ItemsSource).IndexOf(SettingsControl.xf1p_dash_comboBox.SelectedDashboard);
                    MyGameData.Settings.idle_dash_id = ((List<GraphicalDashItem>)SettingsControl.xf1p_idle_dash_comboBox.ItemsSource).IndexOf(SettingsControl.xf1p_idle_dash_comboBox.SelectedDashboard);
                    MyGameData.Settings.cyc_favorites = SettingsControl.cyc_favorites_dash_combox.IsChecked.Value;
                    MyGameData.Settings.xf1p_idle_enable = SettingsControl.xf1p_idle_enable.IsChecked.Value;
                    MyGameData.Settings.xf1p_idle_poweroff = SettingsControl.xf1p_idle_poweroff.IsChecked.Value;
                    MyGameData.Settings.xf1p_idle_usedashboard = SettingsControl.xf1p_idle_usedashboard.IsChecked.Value;
                    MyGameData.Settings.xf1p_screen_brightness_step = (int)SettingsControl.xf1p_screen_brightness_step.Value;
                    MyGameData.Settings.xf1p_led_brightness_step = (int)SettingsControl.xf1p_led_brightness_step.Value;
                    MyGameData.Settings.xf1p_fps_index = SettingsControl.xf1p_fps_comboBox.SelectedIndex;
                    MyGameData.Settings.xf1p_dithering_enable = SettingsControl.xf1p_dithering_enable.IsChecked.Value;
                }

                // Same set of values for the DDU dashboard, read from its own ddu-prefixed
                // controls.
                if (MyGameData.ddu_dash != null)
                {
                    MyGameData.Settings.ddu_dash_brightness = (int)SettingsControl.ddu_dash_screen_brightness_slider.Value;
                    MyGameData.Settings.ddu_dash_id = ((List<GraphicalDashItem>)SettingsControl.ddu_dash_comboBox.ItemsSource).IndexOf(SettingsControl.ddu_dash_comboBox.SelectedDashboard);
                    MyGameData.Settings.idle_ddu_dash_id = ((List<GraphicalDashItem>)SettingsControl.ddu_idle_dash_comboBox.ItemsSource).IndexOf(SettingsControl.ddu_idle_dash_comboBox.SelectedDashboard);
                    MyGameData.Settings.ddu_cyc_favorites = SettingsControl.ddu_cyc_favorites_dash_combox.IsChecked.Value;
                    MyGameData.Settings.ddu_idle_enable = SettingsControl.ddu_idle_enable.IsChecked.Value;
                    MyGameData.Settings.ddu_idle_poweroff = SettingsControl.ddu_idle_poweroff.IsChecked.Value;
                    MyGameData.Settings.ddu_idle_usedashboard = SettingsControl.ddu_idle_usedashboard.IsChecked.Value;
                    MyGameData.Settings.ddu_screen_brightness_step = (int)SettingsControl.ddu_screen_brightness_step.Value;
                    MyGameData.Settings.ddu_led_brightness_step = (int)SettingsControl.ddu_led_brightness_step.Value;
                    MyGameData.Settings.ddu_fps_index = SettingsControl.ddu800_fps_comboBox.SelectedIndex;
                    MyGameData.Settings.ddu_dithering_enable = SettingsControl.ddu800_dithering_enable.IsChecked.Value;
                }

                // The XF1S pit-indicator options and the Bluetooth switch are saved only while its
                // interface exists.
                if (MyGameData.xf1s_usb != null)
                {
                    MyGameData.Settings.xf1s_inpitlane = SettingsControl.xf1s_inpitlane.IsChecked.Value;
                    MyGameData.Settings.xf1s_pitlimiteron = SettingsControl.xf1s_pitlimiteron.IsChecked.Value;
                    MyGameData.Settings.xf1s_bleenable = SettingsControl.xf1s_ble_enable.IsChecked.Value;
                }

                // The XF1U pit options and LED brightness step are saved only while its interface
                // exists.
                if (MyGameData.xf1u_usb != null)
                {
                    MyGameData.Settings.xf1u_inpitlane = SettingsControl.xf1u_inpitlane.IsChecked.Value;
                    MyGameData.Settings.xf1u_pitlimiteron = SettingsControl.xf1u_pitlimiteron.IsChecked.Value;
                    MyGameData.Settings.xf1u_led_brightness_step = (int)SettingsControl.xf1u_led_brightness_step.Value;
                }

                // The tab visibility flags are saved whenever the page exists, so each tab's
                // enabled state carries over to the next start.
                MyGameData.Settings.xf1s_item = SettingsControl.xf1s_visible.IsChecked.Value;
                MyGameData.Settings.xf1u_item = SettingsControl.xf1u_visible.IsChecked.Value;
                MyGameData.Settings.xf1p_item = SettingsControl.xf1p_visible.IsChecked.Value;
                MyGameData.Settings.ddu800_item = SettingsControl.ddu800_visible.IsChecked.Value;
            }

            // Settings are saved before the interfaces are ended, under the same "GeneralSettings"
            // key that Init reads.
            this.SaveCommonSettings("GeneralSettings", MyGameData.Settings);

            // Each existing interface is ended, and then all four fields are cleared. Actions and
            // the polling loop test these fields for null, so they stop using the devices.
            if (MyGameData.xf1s_usb != null)
            {
                MyGameData.xf1s_usb.End();
            }

            if (MyGameData.xf1u_usb != null)
            {
                MyGameData.xf1u_usb.End();
            }

            if (MyGameData.dash != null)
            {
                MyGameData.dash.End();
            }

            if (MyGameData.ddu_dash != null)
            {
                MyGameData.ddu_dash.End();
            }

            MyGameData.xf1s_usb = null;
            MyGameData.xf1u_usb = null;
            MyGameData.dash = null;
            MyGameData.ddu_dash = null;

            // The settings control is shut down last, after the values have been read from it.
            SettingsControl?.End();
            SettingsControl = null;
        }

        public System.Windows.Forms.Control GetSettingsControl(PluginManager pluginManager)
        {
            // Returns no WinForms control; the settings page comes from GetWPFSettingsControl.
            return null;
        }

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            // Each call replaces the shared control. The new_* methods pass its fields by ref to
            // the device interfaces.
            this.SettingsControl = new SettingsControl(this);

            // Each handler runs once with null arguments to apply the saved checkbox state: it
            // shows or hides the tab, and creates or ends that device's interface.
            this.xf1s_visible_Checked(null, null);
            this.xf1u_visible_Checked(null, null);
            this.xf1p_visible_Checked(null, null);
            this.ddu800_visible_Checked(null, null);

            // Both Checked and Unchecked go to the same handler, which reads IsChecked to decide
            // which way to go.
            this.SettingsControl.xf1s_visible.Checked += new RoutedEventHandler(this.xf1s_visible_Checked);
            this.SettingsControl.xf1s_visible.Unchecked += new RoutedEventHandler(this.xf1s_visible_Checked);
            this.SettingsControl.xf1u_visible.Checked += new RoutedEventHandler(this.xf1u_visible_Checked);
            this.SettingsControl.xf1u_visible.Unchecked += new RoutedEventHandler(this.xf1u_visible_Checked);
            this.SettingsControl.xf1p_visible.Checked += new RoutedEventHandler(this.xf1p_visible_Checked);
            this.SettingsControl.xf1p_visible.Unchecked += new RoutedEventHandler(this.xf1p_visible_Checked);
            this.SettingsControl.ddu800_visible.Checked += new RoutedEventHandler(this.ddu800_visible_Checked);
            this.SettingsControl.ddu800_visible.Unchecked += new RoutedEventHandler(this.ddu800_visible_Checked);

            return this.SettingsControl;
        }

        /// <summary>
        /// Checking shows the XF1S tab and creates its interface. Unchecking ends the interface,
        /// clears the shared field and collapses the tab.
        /// </summary>
        private void xf1s_visible_Checked(object sender, RoutedEventArgs e)
        {
            if (this.SettingsControl.xf1s_visible.IsChecked == true)
            {
                this.SettingsControl.xf1s_tabitem.Visibility = Visibility.Visible;
                new_xf1s();
            }
            else
            {
                // The field is cleared even when it was already null, so the polling loop and
                // actions stop using this device.
                if (MyGameData.xf1s_usb != null)
                {
                    MyGameData.xf1s_usb.End();
                }
                MyGameData.xf1s_usb = null;
                this.SettingsControl.xf1s_tabitem.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same pattern for XF1U, using new_xf1su and the xf1u_usb field.
        /// </summary>
        private void xf1u_visible_Checked(object sender, RoutedEventArgs e)
        {
            if (this.SettingsControl.xf1u_visible.IsChecked == true)
            {
                this.SettingsControl.xf1u_tabitem.Visibility = Visibility.Visible;
                new_xf1su();
            }
            else
            {
                if (MyGameData.xf1u_usb != null)
                {
                    MyGameData.xf1u_usb.End();
                }
                MyGameData.xf1u_usb = null;
                this.SettingsControl.xf1u_tabitem.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same pattern for the XF1P dashboard, using new_xf1p and the dash field, which the plain
        /// dashboard actions also use.
        /// </summary>
        private void xf1p_visible_Checked(object sender, RoutedEventArgs e)
        {
            if (this.SettingsControl.xf1p_visible.IsChecked == true)
            {
                this.SettingsControl.xf1p_tabitem.Visibility = Visibility.Visible;
                new_xf1p();
            }
            else
            {
                if (MyGameData.dash != null)
                {
                    MyGameData.dash.End();
                }
                MyGameData.dash = null;
                this.SettingsControl.xf1p_tabitem.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same pattern for the DDU dashboard, using new_ddu800 and the ddu_dash field, which the
        /// ddu_ actions use.
        /// </summary>
        private void ddu800_visible_Checked(object sender, RoutedEventArgs e)
        {
            if (this.SettingsControl.ddu800_visible.IsChecked == true)
            {
                this.SettingsControl.ddu800_tabitem.Visibility = Visibility.Visible;
                new_ddu800();
            }
            else
            {
                if (MyGameData.ddu_dash != null)
                {
                    MyGameData.ddu_dash.End();
                }
                MyGameData.ddu_dash = null;
                this.SettingsControl.ddu800_tabitem.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Creates the XF1S interface only while its tab checkbox is checked, and replaces whatever
        /// the field held before.
        /// </summary>
        public void new_xf1s()
        {
            if (this.SettingsControl.xf1s_visible.IsChecked == true)
            {
                // XF1S has three LED profile files in SimHub's common storage.
                string profile_dir_path = PluginManager.GetCommonStoragePath("Taltavio.XF1S_RGBLedsSettings1.json");
                string profile_dir_path1 = PluginManager.GetCommonStoragePath("Taltavio.XF1S_RGBLedsSettings2.json");
                string profile_dir_path2 = PluginManager.GetCommonStoragePath("Taltavio.XF1S_RGBLedsSettings3.json");
                // The vendor and product ids must match the XF1S pair that UsbCheck looks for
                // (9234 and 34824). The UI controls are passed by ref so the interface can work on
                // them directly.
                MyGameData.xf1s_usb = new USBInterface(
                    9234,
                    34824,
                    profile_dir_path, profile_dir_path1, profile_dir_path2,
                    ref this.SettingsControl, ref this.SettingsControl.sport_bin_textBox, ref this.SettingsControl.sport_Select, ref this.SettingsControl.sport_Update, ref this.SettingsControl.updata_bar, ref this.SettingsControl.updata_info, ref this.SettingsControl.xf1s_version,
                    ref this.SettingsControl.xf1s_manager_button, ref this.SettingsControl.xf1s_editprofile_button, ref this.SettingsControl.xf1s_gmae_icon, ref this.SettingsControl.xf1s_profile_name,
                    ref this.SettingsControl.xf1s_status_manager_button, ref this.SettingsControl.xf1s_status_editprofile_button, ref this.SettingsControl.xf1s_status_gmae_icon, ref this.SettingsControl.xf1s_status_profile_name,
                    ref this.SettingsControl.xf1s_flag_manager_button, ref this.SettingsControl.xf1s_flag_editprofile_button, ref this.SettingsControl.xf1s_flag_gmae_icon, ref this.SettingsControl.xf1s_flag_profile_name,
                    ref this.SettingsControl.xf1s_bleadapter_status, ref this.SettingsControl.xf1s_ble_enable, ref this.SettingsControl.ble_note_label);
            }
        }

        /// <summary>
        /// Creates the XF1U interface while its checkbox is checked; it has one LED profile file.
        /// </summary>
        public void new_xf1su()
        {
            if (this.SettingsControl.xf1u_visible.IsChecked == true)
            {
                string profile_dir_path = PluginManager.GetCommonStoragePath("Taltavio.XF1U_RGBLedsSettings.json");

                // UsbCheck accepts product 20504 as well as 20503 for this vendor and treats both
                // as this device.
                MyGameData.xf1u_usb = new u_Interface(
                    1046, //0x0416
                    20503, //0x5017
                    profile_dir_path,
                    ref this.SettingsControl,
                    ref this.SettingsControl.xf1u_manager_button,
                    ref this.SettingsControl.xf1u_editprofile_button,
                    ref this.SettingsControl.xf1u_gmae_icon,
                    ref this.SettingsControl.xf1u_profile_name,
                    ref this.SettingsControl.xf1u_led_brightness_slider,
                    ref this.SettingsControl.xf1u_led_brightness_value,
                    ref this.SettingsControl.xf1u_led_brightness_step,
                    ref this.SettingsControl.usb_bin_textBox,
                    ref this.SettingsControl.usb_Select,
                    ref this.SettingsControl.usb_Update,
                    ref this.SettingsControl.usb_updata_bar,
                    ref this.SettingsControl.usb_updata_info,
                    ref this.SettingsControl.xf1u_version);
            }
        }

        /// <summary>
        /// Creates the XF1P dashboard interface while its checkbox is checked.
        /// </summary>
        public void new_xf1p()
        {
            if (this.SettingsControl.xf1p_visible.IsChecked == true)
            {
                string profile_dir_path = PluginManager.GetCommonStoragePath("Taltavio.RGBLedsSettings.json");

                // Vendor 11005 with product 10781 is the pair UsbCheck maps to XF1P. The saved
                // dashboard indexes select the starting dashboards, and this device passes the
                // encoder, bite-point and option-button controls.
                MyGameData.dash = new DashboardInterface(
                11005, //0x2AED
                10781, //0x2A1D
                "pro",
                profile_dir_path,
                ref this.SettingsControl,
                ref this.SettingsControl.xf1p_dash_comboBox,
                ref this.SettingsControl.xf1p_idle_dash_comboBox,
                ref this.SettingsControl.xf1p_idle_enable,
                ref this.SettingsControl.xf1p_idle_poweroff,
                ref this.SettingsControl.xf1p_idle_usedashboard,
                ref this.SettingsControl.dash_screen_brightness_slider,
                ref this.SettingsControl.dash_screen_brightness_value,
                ref this.SettingsControl.led_brightness_slider,
                ref this.SettingsControl.led_brightness_value,
                ref this.SettingsControl.xf1p_screen_brightness_step,
                ref this.SettingsControl.xf1p_led_brightness_step,
                ref this.SettingsControl.xf1p_encoder_width_slider,
                ref this.SettingsControl.xf1p_encoder_width_value,

                ref this.SettingsControl.xf1p_bitpoint_enable,
                ref this.SettingsControl.xf1p_bitpoint_slider,
                ref this.SettingsControl.xf1p_bitpoint_value,
                ref this.SettingsControl.xf1p_optionbutton_enable,

                ref this.SettingsControl.manager_button,
                ref this.SettingsControl.editprofile_button,
                ref this.SettingsControl.gmae_icon,
                ref this.SettingsControl.profile_name,
                MyGameData.Settings.dash_id,
                MyGameData.Settings.idle_dash_id,
                ref this.SettingsControl.pro_bin_textBox,
                ref this.SettingsControl.pro_Select,
                ref this.SettingsControl.pro_Update,
                ref this.SettingsControl.xf1p_dithering_enable,
                ref this.SettingsControl.pro_updata_bar,
                ref this.SettingsControl.pro_updata_info,
                ref this.SettingsControl.xf1p_version,
                ref this.SettingsControl.cyc_favorites_dash_combox,
                ref this.SettingsControl.xf1p_fps_comboBox,
                true,
                ref this.SettingsControl.xf1p_note_label);
            }
        }

        /// <summary>
        /// Creates the DDU dashboard interface while its checkbox is checked; it shares the
        /// dashboard class with XF1P but uses the "ddu" mode.
        /// </summary>
        public void new_ddu800()
        {
            if (this.SettingsControl.ddu800_visible.IsChecked == true)
            {
                string profile_dir_path = PluginManager.GetCommonStoragePath("Taltavio.DDU_RGBLedsSettings.json");
                // The DDU page has no bite-point or option-button controls, so null locals are
                // passed by ref in their place.
                CheckBox bitpoint_enable = null;
                Slider bitpoint_slider = null;
                NumericUpDown bitpoint_value = null;

                CheckBox Optionbutton_enable = null;
                Slider Optionbutton_slider = null;
                NumericUpDown Optionbutton_value = null;

                // This uses the same vendor as XF1P with product 7775, which is the pair UsbCheck
                // maps to DDU.
                MyGameData.ddu_dash = new DashboardInterface(
                11005, //0x2AED
                7775,  //0x1E5F
                "ddu",
                profile_dir_path,
                ref this.SettingsControl,
                ref this.SettingsControl.ddu_dash_comboBox,
                ref this.SettingsControl.ddu_idle_dash_comboBox,
                ref this.SettingsControl.ddu_idle_enable,
                ref this.SettingsControl.ddu_idle_poweroff,
                ref this.SettingsControl.ddu_idle_usedashboard,
                ref this.SettingsControl.ddu_dash_screen_brightness_slider,
                ref this.SettingsControl.ddu_dash_screen_brightness_value,
                ref this.SettingsControl.ddu_led_brightness_slider,
                ref this.SettingsControl.ddu_led_brightness_value,
                ref this.SettingsControl.ddu_screen_brightness_step,
                ref this.SettingsControl.ddu_led_brightness_step,
                ref Optionbutton_slider,
                 ref Optionbutton_value,
                ref bitpoint_enable,
                ref bitpoint_slider,
                ref bitpoint_value,
                ref Optionbutton_enable,

                ref this.SettingsControl.ddu_manager_button,
                ref this.SettingsControl.ddu_editprofile_button,
                ref this.SettingsControl.ddu_gmae_icon,
                ref this.SettingsControl.ddu_profile_name,
                MyGameData.Settings.ddu_dash_id,
                MyGameData.Settings.idle_ddu_dash_id,
                ref this.SettingsControl.ddu_bin_textBox,
                ref this.SettingsControl.ddu_Select,
                ref this.SettingsControl.ddu_Update,
                ref this.SettingsControl.ddu800_dithering_enable,
                ref this.SettingsControl.ddu_updata_bar,
                ref this.SettingsControl.ddu_updata_info,
                ref this.SettingsControl.ddu800_version,
                ref this.SettingsControl.ddu_cyc_favorites_dash_combox,
                ref this.SettingsControl.ddu800_fps_comboBox,
                false,
                ref this.SettingsControl.ddu800_note_label);
            }
        }

        public System.Windows.Media.ImageSource PictureIcon
        {
            get
            {
                // Converts the embedded menu icon resource into a WPF image for the SimHub menu.
                return this.ToIcon(Taltavio.PluginSimBridge.Properties.Resource1.sdkmenuicon);
            }
        }

        // the name of the plugin displayed on the Options page
        public string LeftMenuTitle
        {
            get
            {
                return "Taltavio SimBridge";
            }
        }

        /// <summary>
        /// Runs on its own thread from Init until UsbCheck_flag is cleared. Every 2 seconds it
        /// enumerates USB devices with libusb and calls an interface's UsbCheck when its device's
        /// bus address changes or when the device is present but not connected.
        /// </summary>
        private unsafe void UsbCheck()
        {
            // For each device, "old" is the last address at which its interface was confirmed, and
            // "new" is the address found in this pass. Address 0 means not present.
            byte XF1S_old = 0;
            byte XF1S_new = 0;
            byte XF1U_old = 0;
            byte XF1U_new = 0;
            byte XF1P_old = 0;
            byte XF1P_new = 0;
            byte DDU_old = 0;
            byte DDU_new = 0;

            // One libusb wrapper is kept for the whole loop and disposed when the loop ends.
            LibUsbWindows usb = new LibUsbWindows();

            // An exception in one pass is logged, and polling continues after the same 2-second
            // pause.
            while (UsbCheck_flag == true)
            {
                try
                {
                    IntPtr context = IntPtr.Zero;
                    // A fresh libusb context is created on each pass and closed at the end of that
                    // pass.
                    usb.libusb_init(ref context);

                    IntPtr pDeviceList = IntPtr.Zero;
                    // The returned count is the number of devices in the native pointer array,
                    // which is walked below.
                    Result count = usb.libusb_get_device_list(context, ref pDeviceList);
                    // The native list is read as an array of device pointers, which is why this
                    // method is unsafe.
                    IntPtr* list = (IntPtr*)pDeviceList.ToPointer();

                    // A device with no interface gets old reset to 0, so when an interface is
                    // created later, it counts as a change on the next pass.
                    if (MyGameData.xf1s_usb == null)
                    {
                        XF1S_old = 0;
                    }

                    if (MyGameData.xf1u_usb == null)
                    {
                        XF1U_old = 0;
                    }

                    if (MyGameData.dash == null)
                    {
                        XF1P_old = 0;
                    }

                    if (MyGameData.ddu_dash == null)
                    {
                        DDU_old = 0;
                    }

                    // The new addresses are reset only when the enumeration returns a positive
                    // count; otherwise they keep the values from the previous pass.
                    if (count > 0)
                    {
                        XF1S_new = 0;
                        XF1U_new = 0;
                        XF1P_new = 0;
                        DDU_new = 0;
                    }

                    // Each device is matched by vendor and product id to one of the four devices,
                    // and its bus address is recorded. If two devices of one kind are present, the
                    // later one in the list wins.
                    for (int index = 0; index < (int)count; index++)
                    {
                        DeviceDescriptor deviceDescriptor = default;
                        // The descriptor's result is not tested; a failed read leaves the default
                        // descriptor, whose ids match none of the four devices.
                        Result result = usb.libusb_get_device_descriptor(list[index], ref deviceDescriptor);
                        // The id pairs here must stay in step with those passed to the interface
                        // constructors in the new_* methods.
                        if (deviceDescriptor.idProduct == 34824 && deviceDescriptor.idVendor == 9234)
                        {
                            XF1S_new = usb.libusb_get_device_address(list[index]);
                        }
                        else if (deviceDescriptor.idProduct == 10781 && deviceDescriptor.idVendor == 11005)
                        {
                            XF1P_new = usb.libusb_get_device_address(list[index]);
                        }
                        else if (deviceDescriptor.idProduct == 7775 && deviceDescriptor.idVendor == 11005)
                        {
                            DDU_new = usb.libusb_get_device_address(list[index]);
                        }
                        else if (deviceDescriptor.idProduct == 20503 || deviceDescriptor.idProduct == 20504)
                        {
                            // XF1U accepts two product ids but only under vendor 1046.
                            if (deviceDescriptor.idVendor == 1046)
                            {
                                XF1U_new = usb.libusb_get_device_address(list[index]);
                            }
                        }
                    }

                    // On an address change, the interface checks again. Unplugging (new 0) is
                    // recorded at once. A new address is recorded only after the interface reports
                    // it is connected; until then, old stays different and the check is repeated
                    // on later passes.
                    if ((MyGameData.xf1s_usb != null) && (XF1S_old != XF1S_new))
                    {
                        // For example, XF1S appears at address 5 while old is 0: UsbCheck runs; if
                        // it connects, old becomes 5, otherwise it tries again right away and on
                        // the next pass.
                        MyGameData.xf1s_usb.UsbCheck();

                        if (XF1S_new == 0)
                        {
                            XF1S_old = XF1S_new;
                        }
                        else
                        {
                            if (!MyGameData.xf1s_usb.isConnected)
                            {
                                MyGameData.xf1s_usb.UsbCheck();
                            }
                            else
                            {
                                XF1S_old = XF1S_new;
                            }
                        }
                    }
                    else if ((XF1S_new != 0) && (MyGameData.xf1s_usb != null) && (MyGameData.xf1s_usb.isConnected == false))
                    {
                        // Handles a device that is present at an unchanged address but not
                        // connected, such as one whose earlier connection attempt failed; it is
                        // retried on every pass.
                        MyGameData.xf1s_usb.UsbCheck();
                    }

                    // Same change-and-retry logic for XF1U.
                    if ((MyGameData.xf1u_usb != null) && (XF1U_old != XF1U_new))
                    {
                        MyGameData.xf1u_usb.UsbCheck();

                        if (XF1U_new == 0)
                        {
                            XF1U_old = XF1U_new;
                        }
                        else
                        {
                            if (!MyGameData.xf1u_usb.isConnected)
                            {
                                MyGameData.xf1u_usb.UsbCheck();
                            }
                            else
                            {
                                XF1U_old = XF1U_new;
                            }
                        }
                    }
                    else if ((XF1U_new != 0) && (MyGameData.xf1u_usb != null) && (MyGameData.xf1u_usb.isConnected == false))
                    {
                        MyGameData.xf1u_usb.UsbCheck();
                    }

                    // Same change-and-retry logic for the XF1P dashboard.
                    if ((MyGameData.dash != null) && (XF1P_old != XF1P_new))
                    {
                        MyGameData.dash.UsbCheck();

                        if (XF1P_new == 0)
                        {
                            XF1P_old = XF1P_new;
                        }
                        else
                        {
                            if (!MyGameData.dash.isConnected)
                            {
                                MyGameData.dash.UsbCheck();
                            }
                            else
                            {
                                XF1P_old = XF1P_new;
                            }
                        }
                    }
                    else if ((XF1P_new != 0) && (MyGameData.dash != null) && (MyGameData.dash.isConnected == false))
                    {
                        MyGameData.dash.UsbCheck();
                    }

                    // Same change-and-retry logic for the DDU dashboard.
                    if ((MyGameData.ddu_dash != null) && (DDU_old != DDU_new))
                    {
                       MyGameData.ddu_dash.UsbCheck();

                        if (DDU_new == 0)
                        {
                            DDU_old = DDU_new;
                        }
                        else
                        {
                            if (!MyGameData.ddu_dash.isConnected)
                            {
                                MyGameData.ddu_dash.UsbCheck();
                            }
                            else
                            {
                                DDU_old = DDU_new;
                            }
                        }
                    }
                    else if ((DDU_new != 0) && (MyGameData.ddu_dash != null) && (MyGameData.ddu_dash.isConnected == false))
                    {
                        MyGameData.ddu_dash.UsbCheck();
                    }

                    // The list is freed with unref set to 1, which releases the device references
                    // libusb took, and then the context is closed. This happens before the sleep.
                    usb.libusb_free_device_list(pDeviceList, 1);
                    usb.libusb_exit(context);
                    Thread.Sleep(2000);
                }
                catch (Exception exception)
                {
                    // The exception goes to SimHub's log, and the loop waits before trying again.
                    SimHub.Logging.Current.Error(exception);
                    Thread.Sleep(2000);
                }
            }

            // Reached only after End clears the flag and the current pass finishes.
            usb.Dispose();
            usb = null;
        }

        // Called at plugin manager loading, is executed only once.
        public void Init(PluginManager pluginManager)
        {
            // Loads the saved settings, or creates new defaults if none exist. They must be in
            // place before the settings page builds the interfaces, which read the saved dashboard
            // indexes.
            MyGameData.Settings = this.ReadCommonSettings<PluginSimBridgeSettings>("GeneralSettings", () => new PluginSimBridgeSettings());
            // Stores the path of SimHub's common dashboard settings file in shared state.
            MyGameData.dash_setting_path = pluginManager.GetCommonStoragePath("DashStudioSettings_2.json");
            // Starts the USB polling loop, which runs until End clears UsbCheck_flag.
            Thread thread = new Thread(new ThreadStart(this.UsbCheck));
            thread.Start();

            // Publishes the current local time as a SimHub property, evaluated each time it is
            // read.
            this.AttachDelegate("CurrentDateTime", () => DateTime.Now);

            // Registers the DashAction event; the actions below drive the XF1P dashboard through
            // the dash field.
            this.AddEvent("DashAction");
            // The actions call the current interface instance when they fire, so they follow any
            // interface that is created again later, and do nothing while its tab is off.
            this.AddAction("NextDashAction", (a, b) => { MyGameData.dash?.NextDashAction(); });
            this.AddAction("PreviousDashAction", (a, b) => { MyGameData.dash?.PreviousDashAction(); });
            this.AddAction("NextScreenAction", (a, b) => { MyGameData.dash?.NextScreenAction(); });
            this.AddAction("PreviousScreenAction", (a, b) => { MyGameData.dash?.PreviousScreenAction(); });
            this.AddAction("FirstScreenAction", (a, b) => { MyGameData.dash?.FirstScreenAction(); });
            this.AddAction("AAction", (a, b) => { MyGameData.dash?.AAction(); });
            this.AddAction("BAction", (a, b) => { MyGameData.dash?.BAction(); });
            this.AddAction("CAction", (a, b) => { MyGameData.dash?.CAction(); });
            this.AddAction("DAction", (a, b) => { MyGameData.dash?.DAction(); });
            this.AddAction("BrighnessUpAction", (a, b) => { MyGameData.dash?.BrighnessUpAction(); });
            this.AddAction("BrighnessDownAction", (a, b) => { MyGameData.dash?.BrighnessDownAction(); });
            this.AddAction("LedUpAction", (a, b) => { MyGameData.dash?.LedUpAction(); });
            this.AddAction("LedDownAction", (a, b) => { MyGameData.dash?.LedDownAction(); });
            this.AddAction("ClutchModeAction", (a, b) => { MyGameData.dash?.ClutchModeAction(); });
            this.AddAction("BitepointUpAction", (a, b) => { MyGameData.dash?.BitepointUpAction(); });
            this.AddAction("BitepointDownAction", (a, b) => { MyGameData.dash?.BitepointDownAction(); });
            this.AddAction("OptionModeAction", (a, b) => { MyGameData.dash?.OptionModeAction(); });

            // The ddu_ actions drive the DDU dashboard. It has no clutch, bite-point or
            // option-mode actions.
            this.AddAction("ddu_NextDashAction", (a, b) => { MyGameData.ddu_dash?.NextDashAction(); });
            this.AddAction("ddu_PreviousDashAction", (a, b) => { MyGameData.ddu_dash?.PreviousDashAction(); });
            this.AddAction("ddu_NextScreenAction", (a, b) => { MyGameData.ddu_dash?.NextScreenAction(); });
            this.AddAction("ddu_PreviousScreenAction", (a, b) => { MyGameData.ddu_dash?.PreviousScreenAction(); });
            this.AddAction("ddu_FirstScreenAction", (a, b) => { MyGameData.ddu_dash?.FirstScreenAction(); });
            this.AddAction("ddu_AAction", (a, b) => { MyGameData.ddu_dash?.AAction(); });
            this.AddAction("ddu_BAction", (a, b) => { MyGameData.ddu_dash?.BAction(); });
            this.AddAction("ddu_CAction", (a, b) => { MyGameData.ddu_dash?.CAction(); });
            this.AddAction("ddu_DAction", (a, b) => { MyGameData.ddu_dash?.DAction(); });
            this.AddAction("ddu_BrighnessUpAction", (a, b) => { MyGameData.ddu_dash?.BrighnessUpAction(); });
            this.AddAction("ddu_BrighnessDownAction", (a, b) => { MyGameData.ddu_dash?.BrighnessDownAction(); });
            this.AddAction("ddu_LedUpAction", (a, b) => { MyGameData.ddu_dash?.LedUpAction(); });
            this.AddAction("ddu_LedDownAction", (a, b) => { MyGameData.ddu_dash?.LedDownAction(); });

            // XF1U only exposes LED brightness up and down actions.
            this.AddAction("xf1u_LedUpAction", (a, b) => { MyGameData.xf1u_usb?.LedUpAction(); });
            this.AddAction("xf1u_LedDownAction", (a, b) => { MyGameData.xf1u_usb?.LedDownAction(); });
        }
    }
}
