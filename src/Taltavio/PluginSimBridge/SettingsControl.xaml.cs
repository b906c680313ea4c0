/*
 * Runs the plugin's settings page: it loads stored settings into the controls, shows live axis,
 * button and connection state for the devices behind five DirectInput joystick fields, and flags
 * newer plugin or firmware versions. The constructor starts three worker threads that share this
 * object's fields. Find opens a Joystick for each matching device whose field is still null,
 * HidRead polls those joysticks and pushes their state and connection status to the UI, and
 * CheckUpdata downloads a version list now and then and blinks update notices. The workers touch
 * controls only through Application.Current.Dispatcher.Invoke. End stops the three loops by
 * clearing their flags and disposes the joysticks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using SharpDX.DirectInput;
using Taltavio.PluginSimBridge;
using System.Threading;
using System.Net;
using System.Windows.Input;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// Logique d'interaction pour SettingsControl.xaml
    /// </summary>
    public partial class SettingsControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by the constructor that takes a plugin, and only after the parameterless
        /// constructor it chains to has already started the worker threads; it stays null when the
        /// parameterless constructor is used on its own.
        /// </summary>
        public TaltavioPlugin Plugin { get; }


        /// <summary>
        /// Find matches each of these strings as a substring of a device's ProductGuid text, so a
        /// device matches when its GUID string contains the value anywhere.
        /// </summary>
        static string xf1s_usb_device_guid = "88082412";
        static string xf1u_usb_device_guid = "50170416";
        static string xf1s_ble_device_guid = "8266248a";
        static string xf1p_usb_device_guid = "2a1d2afd";
        static string ddu_device_guid = "1e5f2afd";

        /// <summary>
        /// Being static, these lists are shared by every instance, and each constructor call
        /// replaces them with lists of its own buttons. HidRead walks them in order, so position N
        /// in a list shows DirectInput button N.
        /// </summary>
        static List<System.Windows.Controls.Button> xf1s_buttons_check = null;
        static List<System.Windows.Controls.Button> xf1u_buttons_check = null;
        static List<System.Windows.Controls.Button> xf1p_buttons_check = null;
        static List<System.Windows.Controls.Button> ddu_buttons_check = null;

        System.Threading.Thread HidRead_Thread;

        /// <summary>
        /// Find writes each joystick field only while it is null. HidRead reads it and disposes and
        /// nulls it when a state read fails, and End disposes and nulls it. A null field means no
        /// device is open, which lets Find open one again on its next pass.
        /// </summary>
        SharpDX.DirectInput.Joystick xf1s_usb_device_Joystick = null;
        SharpDX.DirectInput.Joystick xf1s_ble_device_Joystick = null;


        SharpDX.DirectInput.Joystick xf1p_usb_device_Joystick = null;

        SharpDX.DirectInput.Joystick xf1u_usb_device_Joystick = null;

        SharpDX.DirectInput.Joystick ddu_device_Joystick = null;

        /// <summary>
        /// Each device has the status computed on the current HidRead pass and the status from the
        /// pass before. The UI is rewritten only when the two differ, and since both start at
        /// disconnect, nothing is written until a device first reaches another state.
        /// </summary>
        Status ddu_connection = Status.disconnect;
        Status last_ddu_connection = Status.disconnect;

        Status xf1s_connection = Status.disconnect;
        Status last_xf1s_connection = Status.disconnect;

        Status xf1u_connection = Status.disconnect;
        Status last_xf1u_connection = Status.disconnect;

        Status xf1p_connection = Status.disconnect;
        Status last_xf1p_connection = Status.disconnect;

        /// <summary>
        /// Filled by DownloadDataCompleted and compared by CheckUpdata. Until a download is parsed,
        /// the version stays null and the four ints stay 0.
        /// </summary>
        System.Version new_simbridge_version;
        int new_xf1s_version = 0;
        int new_xf1u_version = 0;
        int new_xf1p_version = 0;
        int new_ddu800_version = 0;


        /// <summary>
        /// The chained call to this() runs first, so InitializeComponent, the settings load and the
        /// thread starts all happen before Plugin is assigned.
        /// </summary>
        public SettingsControl(TaltavioPlugin plugin) : this()
        {
            Plugin = plugin;
        }

        /// <summary>
        /// finder_flag stops Find, and reader_flag stops both HidRead and CheckUpdata. Each loop
        /// tests its flag only at the top of a pass, so it ends after finishing its current pass
        /// and sleep.
        /// </summary>
        bool finder_flag = true;
        bool reader_flag = true;
        /// <summary>
        /// The flags are cleared before the joysticks are disposed. The worker loops then stop at
        /// their next flag check instead of starting a new pass.
        /// </summary>
        public void End()
        {
            this.finder_flag = false;
            this.reader_flag = false;

            xf1s_usb_device_Joystick?.Dispose();
            xf1s_usb_device_Joystick = null;
            xf1s_ble_device_Joystick?.Dispose();
            xf1s_ble_device_Joystick = null;
            xf1p_usb_device_Joystick?.Dispose();
            xf1p_usb_device_Joystick = null;
            xf1u_usb_device_Joystick?.Dispose();
            xf1u_usb_device_Joystick = null;
            ddu_device_Joystick?.Dispose();
            ddu_device_Joystick = null;
        }

        /// <summary>
        /// Builds the button lists, copies stored settings into the controls and picks the opening
        /// tab. The worker threads are started last, so the lists HidRead iterates already exist
        /// when it first runs.
        /// </summary>
        public SettingsControl()
        {
            InitializeComponent();

            // Each Add order below sets the button index a control shows: the first button added
            // shows Buttons[0], the second Buttons[1], and so on.
            xf1s_buttons_check = new List<System.Windows.Controls.Button>();
            xf1u_buttons_check = new List<System.Windows.Controls.Button>();
            xf1p_buttons_check = new List<System.Windows.Controls.Button>();
            ddu_buttons_check = new List<System.Windows.Controls.Button>();
            // These 39 buttons b1 to b39 show Buttons[0] to Buttons[38] of whichever xf1s joystick
            // HidRead is reading, USB or BLE.
            xf1s_buttons_check.Add(b1);
            xf1s_buttons_check.Add(b2);
            xf1s_buttons_check.Add(b3);
            xf1s_buttons_check.Add(b4);
            xf1s_buttons_check.Add(b5);
            xf1s_buttons_check.Add(b6);
            xf1s_buttons_check.Add(b7);
            xf1s_buttons_check.Add(b8);
            xf1s_buttons_check.Add(b9);
            xf1s_buttons_check.Add(b10);
            xf1s_buttons_check.Add(b11);
            xf1s_buttons_check.Add(b12);
            xf1s_buttons_check.Add(b13);
            xf1s_buttons_check.Add(b14);
            xf1s_buttons_check.Add(b15);
            xf1s_buttons_check.Add(b16);
            xf1s_buttons_check.Add(b17);
            xf1s_buttons_check.Add(b18);
            xf1s_buttons_check.Add(b19);
            xf1s_buttons_check.Add(b20);
            xf1s_buttons_check.Add(b21);
            xf1s_buttons_check.Add(b22);
            xf1s_buttons_check.Add(b23);
            xf1s_buttons_check.Add(b24);
            xf1s_buttons_check.Add(b25);
            xf1s_buttons_check.Add(b26);
            xf1s_buttons_check.Add(b27);
            xf1s_buttons_check.Add(b28);
            xf1s_buttons_check.Add(b29);
            xf1s_buttons_check.Add(b30);
            xf1s_buttons_check.Add(b31);
            xf1s_buttons_check.Add(b32);
            xf1s_buttons_check.Add(b33);
            xf1s_buttons_check.Add(b34);
            xf1s_buttons_check.Add(b35);
            xf1s_buttons_check.Add(b36);
            xf1s_buttons_check.Add(b37);
            xf1s_buttons_check.Add(b38);
            xf1s_buttons_check.Add(b39);

            // The 33 xf1u buttons show Buttons[0] to Buttons[32] of the xf1u joystick.
            xf1u_buttons_check.Add(xf1u_b1);
            xf1u_buttons_check.Add(xf1u_b2);
            xf1u_buttons_check.Add(xf1u_b3);
            xf1u_buttons_check.Add(xf1u_b4);
            xf1u_buttons_check.Add(xf1u_b5);
            xf1u_buttons_check.Add(xf1u_b6);
            xf1u_buttons_check.Add(xf1u_b7);
            xf1u_buttons_check.Add(xf1u_b8);
            xf1u_buttons_check.Add(xf1u_b9);
            xf1u_buttons_check.Add(xf1u_b10);
            xf1u_buttons_check.Add(xf1u_b11);
            xf1u_buttons_check.Add(xf1u_b12);
            xf1u_buttons_check.Add(xf1u_b13);
            xf1u_buttons_check.Add(xf1u_b14);
            xf1u_buttons_check.Add(xf1u_b15);
            xf1u_buttons_check.Add(xf1u_b16);
            xf1u_buttons_check.Add(xf1u_b17);
            xf1u_buttons_check.Add(xf1u_b18);
            xf1u_buttons_check.Add(xf1u_b19);
            xf1u_buttons_check.Add(xf1u_b20);
            xf1u_buttons_check.Add(xf1u_b21);
            xf1u_buttons_check.Add(xf1u_b22);
            xf1u_buttons_check.Add(xf1u_b23);
            xf1u_buttons_check.Add(xf1u_b24);
            xf1u_buttons_check.Add(xf1u_b25);
            xf1u_buttons_check.Add(xf1u_b26);
            xf1u_buttons_check.Add(xf1u_b27);
            xf1u_buttons_check.Add(xf1u_b28);
            xf1u_buttons_check.Add(xf1u_b29);
            xf1u_buttons_check.Add(xf1u_b30);
            xf1u_buttons_check.Add(xf1u_b31);
            xf1u_buttons_check.Add(xf1u_b32);
            xf1u_buttons_check.Add(xf1u_b33);

            // The 48 xf1p buttons show Buttons[0] to Buttons[47] of the xf1p joystick.
            xf1p_buttons_check.Add(xf1p_b1);
            xf1p_buttons_check.Add(xf1p_b2);
            xf1p_buttons_check.Add(xf1p_b3);
            xf1p_buttons_check.Add(xf1p_b4);
            xf1p_buttons_check.Add(xf1p_b5);
            xf1p_buttons_check.Add(xf1p_b6);
            xf1p_buttons_check.Add(xf1p_b7);
            xf1p_buttons_check.Add(xf1p_b8);
            xf1p_buttons_check.Add(xf1p_b9);
            xf1p_buttons_check.Add(xf1p_b10);
            xf1p_buttons_check.Add(xf1p_b11);
            xf1p_buttons_check.Add(xf1p_b12);
            xf1p_buttons_check.Add(xf1p_b13);
            xf1p_buttons_check.Add(xf1p_b14);
            xf1p_buttons_check.Add(xf1p_b15);
            xf1p_buttons_check.Add(xf1p_b16);
            xf1p_buttons_check.Add(xf1p_b17);
            xf1p_buttons_check.Add(xf1p_b18);
            xf1p_buttons_check.Add(xf1p_b19);
            xf1p_buttons_check.Add(xf1p_b20);
            xf1p_buttons_check.Add(xf1p_b21);
            xf1p_buttons_check.Add(xf1p_b22);
            xf1p_buttons_check.Add(xf1p_b23);
            xf1p_buttons_check.Add(xf1p_b24);
            xf1p_buttons_check.Add(xf1p_b25);
            xf1p_buttons_check.Add(xf1p_b26);
            xf1p_buttons_check.Add(xf1p_b27);
            xf1p_buttons_check.Add(xf1p_b28);
            xf1p_buttons_check.Add(xf1p_b29);
            xf1p_buttons_check.Add(xf1p_b30);
            xf1p_buttons_check.Add(xf1p_b31);
            xf1p_buttons_check.Add(xf1p_b32);
            xf1p_buttons_check.Add(xf1p_b33);
            xf1p_buttons_check.Add(xf1p_b34);
            xf1p_buttons_check.Add(xf1p_b35);
            xf1p_buttons_check.Add(xf1p_b36);
            xf1p_buttons_check.Add(xf1p_b37);
            xf1p_buttons_check.Add(xf1p_b38);
            xf1p_buttons_check.Add(xf1p_b39);
            xf1p_buttons_check.Add(xf1p_b40);
            xf1p_buttons_check.Add(xf1p_b41);
            xf1p_buttons_check.Add(xf1p_b42);
            xf1p_buttons_check.Add(xf1p_b43);
            xf1p_buttons_check.Add(xf1p_b44);
            xf1p_buttons_check.Add(xf1p_b45);
            xf1p_buttons_check.Add(xf1p_b46);
            xf1p_buttons_check.Add(xf1p_b47);
            xf1p_buttons_check.Add(xf1p_b48);

            // Only four ddu buttons are listed, so HidRead shows Buttons[0] to Buttons[3] for that
            // device and ignores any higher indices.
            ddu_buttons_check.Add(ddu_b1);
            ddu_buttons_check.Add(ddu_b2);
            ddu_buttons_check.Add(ddu_b3);
            ddu_buttons_check.Add(ddu_b4);

            // Values flow one way here, from MyGameData.Settings into the controls; the
            // constructor only reads the settings.
            dash_screen_brightness_slider.Value = MyGameData.Settings.dash_brightness;
            ddu_dash_screen_brightness_slider.Value = MyGameData.Settings.ddu_dash_brightness;
            // Each brightness value control starts at the same stored number as its slider, so the
            // pair agrees when the page opens.
            dash_screen_brightness_value.Value = MyGameData.Settings.dash_brightness;
            ddu_dash_screen_brightness_value.Value = MyGameData.Settings.ddu_dash_brightness;

            xf1p_idle_enable.IsChecked = MyGameData.Settings.xf1p_idle_enable;
            xf1p_idle_poweroff.IsChecked = MyGameData.Settings.xf1p_idle_poweroff;
            xf1p_idle_usedashboard.IsChecked = MyGameData.Settings.xf1p_idle_usedashboard;

            ddu_idle_enable.IsChecked = MyGameData.Settings.ddu_idle_enable;
            ddu_idle_poweroff.IsChecked = MyGameData.Settings.ddu_idle_poweroff;
            ddu_idle_usedashboard.IsChecked = MyGameData.Settings.ddu_idle_usedashboard;

            xf1p_dithering_enable.IsChecked = MyGameData.Settings.xf1p_dithering_enable;
            ddu800_dithering_enable.IsChecked = MyGameData.Settings.ddu_dithering_enable;

            xf1p_screen_brightness_step.Value = MyGameData.Settings.xf1p_screen_brightness_step;
            xf1p_led_brightness_step.Value = MyGameData.Settings.xf1p_led_brightness_step;
            // The stored fps settings are list positions, not frame rates, so they must match the
            // order of the items in each combo box.
            xf1p_fps_comboBox.SelectedIndex = MyGameData.Settings.xf1p_fps_index;

            ddu_screen_brightness_step.Value = MyGameData.Settings.ddu_screen_brightness_step;
            ddu_led_brightness_step.Value = MyGameData.Settings.ddu_led_brightness_step;
            ddu800_fps_comboBox.SelectedIndex = MyGameData.Settings.ddu_fps_index;

            cyc_favorites_dash_combox.IsChecked = MyGameData.Settings.cyc_favorites;
            ddu_cyc_favorites_dash_combox.IsChecked = MyGameData.Settings.ddu_cyc_favorites;

            xf1s_inpitlane.IsChecked = MyGameData.Settings.xf1s_inpitlane;
            xf1s_pitlimiteron.IsChecked = MyGameData.Settings.xf1s_pitlimiteron;
            xf1s_ble_enable.IsChecked = MyGameData.Settings.xf1s_bleenable;

            xf1u_inpitlane.IsChecked = MyGameData.Settings.xf1u_inpitlane;
            xf1u_pitlimiteron.IsChecked = MyGameData.Settings.xf1u_pitlimiteron;

            xf1u_led_brightness_step.Value = MyGameData.Settings.xf1u_led_brightness_step;



            // These four flags decide which device tabs are shown as enabled and which tab opens
            // first.
            xf1s_visible.IsChecked = MyGameData.Settings.xf1s_item;
            xf1u_visible.IsChecked = MyGameData.Settings.xf1u_item;
            xf1p_visible.IsChecked = MyGameData.Settings.xf1p_item;
            ddu800_visible.IsChecked = MyGameData.Settings.ddu800_item;

            // The first checked flag in the order xf1s, xf1u, xf1p, ddu800 picks the opening tab.
            // For example, with xf1s unchecked and both xf1u and xf1p checked, the xf1u tab opens.
            // With none checked, the settings tab opens.
            if (xf1s_visible.IsChecked == true)
            {
                SHSectionPlugin.SelectedItem = xf1s_tabitem;
            }
            else if (xf1u_visible.IsChecked == true)
            {
                SHSectionPlugin.SelectedItem = xf1u_tabitem;
            }
            else if (xf1p_visible.IsChecked == true)
            {
                SHSectionPlugin.SelectedItem = xf1p_tabitem;
            }
            else if (ddu800_visible.IsChecked == true)
            {
                SHSectionPlugin.SelectedItem = ddu800_tabitem;
            }
            else
            {
                SHSectionPlugin.SelectedItem = setting_tabitem;
            }


            // These two tabs are collapsed every time the page is built, whatever the stored
            // settings say.
            xgtp_tabitem.Visibility = Visibility.Collapsed;
            xgts_tabitem.Visibility = Visibility.Collapsed;
            // Produces the label text by prefixing "v", so a MyGameData.version of "1.0.2" shows
            // as "v1.0.2".
            version.Content = "v" + MyGameData.version;

            // Threads created this way are foreground threads. Each keeps running until End clears
            // the flag its loop checks.
            System.Threading.Thread find_thread = new System.Threading.Thread(Find); //创建线程
            find_thread.Start(); //启动线程

            HidRead_Thread = new System.Threading.Thread(HidRead); //创建线程
            HidRead_Thread.Start(); //启动线程

            System.Threading.Thread checkupdata_thread = new System.Threading.Thread(CheckUpdata); //创建线程
            checkupdata_thread.Start(); //启动线程
        }

        /// <summary>
        /// Every two seconds, enumerates game controllers and opens a Joystick for each matching
        /// device whose field is still empty. This is how a device plugged in later, or one HidRead
        /// dropped after a failed read, gets picked up again.
        /// </summary>
        private void Find()
        {
            while(finder_flag)
            {
                DirectInput directInput = null;
                try
                {
                    // A new DirectInput is created for each pass and disposed at the end of that
                    // pass.
                    directInput = new DirectInput();
                    foreach (var device in directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AllDevices))
                    {
                        // A device must both contain the GUID substring and report itself as a
                        // Joystick or Gamepad. A matching device of any other type is ignored.
                        if (device.ProductGuid.ToString().Contains(xf1s_usb_device_guid))
                        {
                            if (device.Type == DeviceType.Joystick || device.Type == DeviceType.Gamepad)
                            {
                                // The null check keeps an already open joystick in place. If two
                                // attached devices match the same string, the first one enumerated
                                // is kept for as long as it stays open.
                                if (this.xf1s_usb_device_Joystick == null)
                                {
                                    this.xf1s_usb_device_Joystick = new Joystick(directInput, device.InstanceGuid);
                                    // Acquire is called right after creation because HidRead calls
                                    // GetCurrentState on this field without acquiring it.
                                    this.xf1s_usb_device_Joystick.Acquire();
                                }
                            }
                        }
                        // The BLE field is filled independently of the USB field, so both can be
                        // open at once; HidRead then reads only the USB one.
                        if (device.ProductGuid.ToString().Contains(xf1s_ble_device_guid))
                        {
                            if (device.Type == DeviceType.Joystick || device.Type == DeviceType.Gamepad)
                            {
                                if (this.xf1s_ble_device_Joystick == null)
                                {
                                    this.xf1s_ble_device_Joystick = new Joystick(directInput, device.InstanceGuid);
                                    this.xf1s_ble_device_Joystick.Acquire();
                                }
                            }
                        }
                        if (device.ProductGuid.ToString().Contains(xf1u_usb_device_guid))
                        {
                            if (device.Type == DeviceType.Joystick || device.Type == DeviceType.Gamepad)
                            {
                                if (xf1u_usb_device_Joystick == null)
                                {
                                    xf1u_usb_device_Joystick = new Joystick(directInput, device.InstanceGuid);
                                    xf1u_usb_device_Joystick.Acquire();
                                }
                            }
                        }
                        if (device.ProductGuid.ToString().Contains(xf1p_usb_device_guid))
                        {
                            if (device.Type == DeviceType.Joystick || device.Type == DeviceType.Gamepad)
                            {
                                if (xf1p_usb_device_Joystick == null)
                                {
                                    xf1p_usb_device_Joystick = new Joystick(directInput, device.InstanceGuid);
                                    xf1p_usb_device_Joystick.Acquire();
                                }
                            }
                        }
                        // The ddu device is matched the same way but has no USB or BLE variant, so
                        // it gets a single field.
                        if (device.ProductGuid.ToString().Contains(ddu_device_guid))
                        {
                            if (device.Type == DeviceType.Joystick || device.Type == DeviceType.Gamepad)
                            {
                                if (ddu_device_Joystick == null)
                                {
                                    ddu_device_Joystick = new Joystick(directInput, device.InstanceGuid);
                                    ddu_device_Joystick.Acquire();
                                }
                            }
                        }
                    }
                    // Reached only when enumeration and every open call succeed; on an exception,
                    // the catch below does the release instead.
                    directInput.Dispose();
                    directInput = null;
                }
                catch (Exception e)
                {
                    // The error is logged, this pass's DirectInput is released and the pass
                    // restarts after the 2 second pause below.
                    SimHub.Logging.Current.Error(e);
                    directInput?.Dispose();
                }
                
                // The pause runs after both success and failure, so a device that keeps throwing
                // is retried at most once every two seconds.
                System.Threading.Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Parses the downloaded version list into the four firmware ints and the plugin Version.
        /// It runs once per completed DownloadDataAsync call from CheckUpdata.
        /// </summary>
        private void DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            // Every failure is dropped here. This covers a failed download, where reading e.Result
            // throws, fewer than five tokens, and text that does not parse. Fields assigned before
            // the failing token keep their new values, and the rest keep their old ones.
            try
            {
                // 读取txt文件
                string text = System.Text.Encoding.GetEncoding("UTF-8").GetString(e.Result);
                // Split() with no arguments splits on any whitespace. For example, "1.2.3 5 6 7 8"
                // gives the plugin version 1.2.3 and firmware numbers 5, 6, 7 and 8. The order is
                // plugin, xf1s, xf1u, xf1p, then ddu800.
                string[] ver = text.Split();
                // ver[0] must be in a form Version accepts, such as two to four dot-separated
                // numbers. A single number like "5" throws, which the catch ignores.
                new_simbridge_version = new Version(ver[0]);
                new_xf1s_version = Convert.ToInt32(ver[1]);
                new_xf1u_version = Convert.ToInt32(ver[2]);
                new_xf1p_version = Convert.ToInt32(ver[3]);
                new_ddu800_version = Convert.ToInt32(ver[4]);
            }
            catch
            { }
        }

        //新开线程更新数据
        private void CheckUpdata()
        {
            // i counts 500 ms ticks. Its parity drives the notice blink, and multiples of 1800
            // trigger a download.
            int i = 0;
            WebClient webClient = new WebClient();
            // The handler is attached once, before the loop starts. Every completed download,
            // successful or not, calls DownloadDataCompleted.
            webClient.DownloadDataCompleted += new DownloadDataCompletedEventHandler(DownloadDataCompleted);

            while (reader_flag)
            {
                // 1800 ticks of about 500 ms is roughly 900 seconds between downloads. Since i
                // starts at 0, the first download is requested as soon as the thread starts.
                if (i % 1800 == 0){
                    try
                    {
                        // The call returns at once, and the result arrives later through
                        // DownloadDataCompleted. WebClient refuses a second call while an earlier
                        // download is still running, and the empty catch drops that exception.
                        webClient.DownloadDataAsync(new Uri("https://download.vendor.example/plugin_ver.txt"));
                    }
                    catch { }
                }

                // Invoke is synchronous, so this worker waits for the UI thread to run the block
                // before it increments i and sleeps.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // While the page is hidden, nothing is shown or hidden, so the notices keep
                    // whatever state the last visible tick left them in.
                    if (SHSectionPlugin.IsVisible == true)
                    {
                        // MyGameData.version must parse as a Version, because it is parsed again
                        // on every tick while the page is visible.
                        Version nowVersion = new Version(MyGameData.version);
                        // Even ticks show the notices and odd ticks hide them. With 500 ms ticks,
                        // a pending notice blinks on for half a second and off for half a second.
                        if (i % 2 == 0)
                        {
                            // Before any version list has been parsed, new_simbridge_version is
                            // null, and comparing null with a Version gives false, so no notice
                            // appears.
                            if (new_simbridge_version > nowVersion)
                            {
                                setting_tabitem.Header = "Setting ▪";
                                version_info.Content = "Find the latest version(v" + new_simbridge_version + ") of SimBridge.";
                                version_info.Visibility = Visibility.Visible;
                            }
                            // A firmware notice needs the device object to exist and to report a
                            // nonzero version. While the list is unparsed, the new number stays 0,
                            // so no notice is shown for any positive device version.
                            if (MyGameData.xf1s_usb != null)
                            {
                                if (MyGameData.xf1s_usb.version != 0)
                                {
                                    if (new_xf1s_version > MyGameData.xf1s_usb.version)
                                    {
                                        setting_tabitem.Header = "Setting ▪";
                                        xf1s_version_info.Content = "Find the latest firmware version(v" + new_xf1s_version + ") for XF1 Sport.";
                                        xf1s_version_info.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                            if (MyGameData.xf1u_usb != null)
                            {
                                if (MyGameData.xf1u_usb.version != 0)
                                {
                                    if (new_xf1u_version > MyGameData.xf1u_usb.version)
                                    {
                                        setting_tabitem.Header = "Setting ▪";
                                        xf1u_version_info.Content = "Find the latest firmware version(v" + new_xf1u_version + ") for XF1 Sport-USB.";
                                        xf1u_version_info.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                            // The xf1p firmware notice compares against MyGameData.dash, the same
                            // object HidRead uses for the xf1p connection state.
                            if (MyGameData.dash != null)
                            {
                                if (MyGameData.dash.version != 0)
                                {
                                    if (new_xf1p_version > MyGameData.dash.version)
                                    {
                                        setting_tabitem.Header = "Setting ▪";
                                        xf1p_version_info.Content = "Find the latest firmware version(v" + new_xf1p_version + ") for XF1 Pro.";
                                        xf1p_version_info.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                            if (MyGameData.ddu_dash != null)
                            {
                                if (MyGameData.ddu_dash.version != 0)
                                {
                                    if (new_ddu800_version > MyGameData.ddu_dash.version)
                                    {
                                        setting_tabitem.Header = "Setting ▪";
                                        ddu800_version_info.Content = "Find the latest firmware version(v" + new_ddu800_version + ") for DDU800.";
                                        ddu800_version_info.Visibility = Visibility.Visible;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Odd ticks reset the tab header and hide all five notices, whether or
                            // not any of them was shown.
                            setting_tabitem.Header = "Setting";
                            version_info.Visibility = Visibility.Collapsed;
                            xf1s_version_info.Visibility = Visibility.Collapsed;
                            xf1u_version_info.Visibility = Visibility.Collapsed;
                            xf1p_version_info.Visibility = Visibility.Collapsed;
                            ddu800_version_info.Visibility = Visibility.Collapsed;
                        }
                    }

                }));

                // i is incremented only after the dispatcher block finishes, so each tick takes
                // the UI work time plus the 500 ms sleep.
                i++;
                System.Threading.Thread.Sleep(500);
            }
        }

        /// <summary>
        /// On a single left click, opens a fixed web page in the default handler. A double click's
        /// second press has ClickCount 2 and is ignored.
        /// </summary>
        private void Image_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left && e.ClickCount == 1)
            {
                String url = "https://www.vendor.example/";

                try
                {
                    // With a plain URL string, Process.Start on .NET Framework asks the shell to
                    // open it. Any failure, such as no registered handler, is ignored.
                    System.Diagnostics.Process.Start(url);
                }
                catch
                {
                }

                // Marking the event handled stops the press from bubbling further up the visual
                // tree.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Polls every open joystick, derives a connection status for each device from the joystick
        /// field and the matching MyGameData object, and updates the UI. Axes and buttons are
        /// refreshed on every pass. Headers, status text, colours and the Select/Update buttons
        /// change only when a status differs from the previous pass.
        /// </summary>
        private void HidRead()
        {
            while (reader_flag)
            {
                // An exception anywhere in a pass that is not caught by a device's own catch skips
                // the rest of that pass, including the later devices, and goes to the outer catch.
                try
                {
                    // connection Status

                    if (ddu_device_Joystick == null)
                    {
                        // With no joystick open, the ddu shows as disconnected whatever
                        // MyGameData.ddu_dash reports.
                        ddu_connection = Status.disconnect;
                    }
                    else if (ddu_device_Joystick != null && MyGameData.ddu_dash != null)
                    {
                        // When the joystick is open but MyGameData.ddu_dash is null, neither
                        // branch runs. ddu_connection keeps its value from the previous pass, and
                        // the buttons are not refreshed.
                        if (MyGameData.ddu_dash.isConnected)
                        {
                            ddu_connection = Status.connected;
                        }
                        else
                        {
                            ddu_connection = Status.connecting;
                        }
                        try
                        {
                            // The read happens outside the dispatcher block, so only the finished
                            // state is passed to the UI thread.
                            var usb_joys = ddu_device_Joystick.GetCurrentState();

                            int button_id = 0;
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                foreach (var b in ddu_buttons_check)
                                {
                                    // A button shows as enabled while its DirectInput button is
                                    // pressed and disabled while released.
                                    b.IsEnabled = usb_joys.Buttons[button_id];
                                    button_id++;
                                }
                            }));


                        }
                        catch
                        {
                            // A failed read is treated as the device being gone. Nulling the field
                            // lets Find reopen it. The status computed earlier in this pass still
                            // stands, and it turns into disconnect on the next pass.
                            ddu_device_Joystick.Dispose();
                            ddu_device_Joystick = null;

                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                foreach (var b in ddu_buttons_check)
                                {
                                    // All ddu buttons are disabled so none keeps showing a pressed
                                    // state from the last good read.
                                    b.IsEnabled = false;
                                }
                            }));
                        }
                    }

                    // Comparing with the previous pass means a status that stays the same does not
                    // rewrite the header, text or brushes on every 10 ms poll.
                    if (ddu_connection != last_ddu_connection)
                    {
                        if (ddu_connection == Status.disconnect)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                ddu800_tabitem.Header = "DDU800";
                                ddu_connect_status.Text = "Disconnected";
                                ddu_Select.IsEnabled = false;
                                ddu_Update.IsEnabled = false;

                                // Red marks disconnected, orange (247, 67, 0) marks connecting,
                                // and green (192, 253, 97) marks connected, on both the LED and
                                // the status text.
                                ddu_connected_led.Fill = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                                ddu_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                            }));
                        }
                        else if (ddu_connection == Status.connecting)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                ddu800_tabitem.Header = "DDU800";
                                ddu_connect_status.Text = "Connecting";
                                ddu_Select.IsEnabled = false;
                                ddu_Update.IsEnabled = false;

                                ddu_connected_led.Fill = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                                ddu_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                            }));
                        }
                        else if (ddu_connection == Status.connected)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                // Only the connected state adds the "▪" marker to the tab header
                                // and enables the Select and Update buttons.
                                ddu800_tabitem.Header = "DDU800 ▪";
                                ddu_connect_status.Text = "Connected";
                                ddu_Select.IsEnabled = true;
                                ddu_Update.IsEnabled = true;

                                ddu_connected_led.Fill = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                                ddu_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                            }));
                        }
                    }
                    // Updated on every pass, even when no status changed, so the next pass
                    // compares against this one.
                    last_ddu_connection = ddu_connection;

                    // XF1Sport
                    if (xf1s_usb_device_Joystick == null && (xf1s_ble_device_Joystick == null || MyGameData.xf1s_ble == null))
                    {
                        // Disconnected when there is no USB joystick and either no BLE joystick or
                        // no MyGameData.xf1s_ble object. An open BLE joystick without that object
                        // therefore counts as disconnected and is not read.
                        xf1s_connection = Status.disconnect;
                    }
                    else
                    {
                        // USB takes priority: when both joysticks are open, only the USB one is
                        // read, and the status is one of the USB states.
                        if (xf1s_usb_device_Joystick != null)
                        {
                            // MyGameData.xf1s_usb is checked for null here because an open USB
                            // joystick does not guarantee that the object exists.
                            if (MyGameData.xf1s_usb != null && MyGameData.xf1s_usb.isConnected)
                            {
                                xf1s_connection = Status.connected;
                            }
                            else
                            {
                                xf1s_connection = Status.connecting;
                            }

                            try
                            {
                                var usb_joys = xf1s_usb_device_Joystick.GetCurrentState();
                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    z_slider.Value = usb_joys.Z;
                                    rx_slider.Value = usb_joys.RotationX;
                                    ry_slider.Value = usb_joys.RotationY;
                                    rz_slider.Value = usb_joys.RotationZ;
                                    // Only the first of the joystick's two extra sliders is shown.
                                    s1_slider.Value = usb_joys.Sliders[0];

                                    int button_id = 0;
                                    foreach (var b in xf1s_buttons_check)
                                    {
                                        b.IsEnabled = usb_joys.Buttons[button_id];
                                        button_id++;
                                    }
                                }));
                            }
                            catch
                            {
                                // Disposing and nulling only the USB field means that on the next
                                // pass, an open BLE joystick takes over the display.
                                xf1s_usb_device_Joystick.Dispose();
                                xf1s_usb_device_Joystick = null;

                                Application.Current.Dispatcher.Invoke(new Action(() =>
                                {
                                    // Zeroing the axes and releasing every button keeps the page
                                    // from showing stale input from a device that has gone.
                                    z_slider.Value = 0;
                                    rx_slider.Value = 0;
                                    ry_slider.Value = 0;
                                    rz_slider.Value = 0;
                                    s1_slider.Value = 0;
                                    foreach (var b in xf1s_buttons_check)
                                    {
                                        b.IsEnabled = false;
                                    }
                                }));
                            }
                        } else
                        {
                            // Reached only when there is no USB joystick. The outer condition has
                            // already ruled out a null BLE object, so the BLE joystick is the one
                            // missing piece to check here.
                            if (xf1s_ble_device_Joystick != null)
                            {
                                if (MyGameData.xf1s_ble != null && MyGameData.xf1s_ble.isConnected)
                                {
                                    // The BLE states are kept apart from the USB ones so the page
                                    // can show which link is in use.
                                    xf1s_connection = Status.ble_connected;
                                }
                                else
                                {
                                    xf1s_connection = Status.ble_connecting;
                                }

                                try
                                {
                                    var ble_joys = xf1s_ble_device_Joystick.GetCurrentState();
                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        z_slider.Value = ble_joys.Z;
                                        rx_slider.Value = ble_joys.RotationX;
                                        ry_slider.Value = ble_joys.RotationY;
                                        rz_slider.Value = ble_joys.RotationZ;
                                        s1_slider.Value = ble_joys.Sliders[0];

                                        int button_id = 0;
                                        foreach (var b in xf1s_buttons_check)
                                        {
                                            b.IsEnabled = ble_joys.Buttons[button_id];
                                            button_id++;
                                        }
                                    }));
                                }
                                catch
                                {
                                    // Only the BLE field is cleared. Find reopens it on a later
                                    // pass if the device is still listed.
                                    xf1s_ble_device_Joystick.Dispose();
                                    xf1s_ble_device_Joystick = null;

                                    Application.Current.Dispatcher.Invoke(new Action(() =>
                                    {
                                        z_slider.Value = 0;
                                        rx_slider.Value = 0;
                                        ry_slider.Value = 0;
                                        rz_slider.Value = 0;
                                        s1_slider.Value = 0;
                                        foreach (var b in xf1s_buttons_check)
                                        {
                                            b.IsEnabled = false;
                                        }
                                    }));
                                }
                            }
                        }
                    }

                    // The xf1s status can take five values, so this chain has a branch for each,
                    // including the two BLE states.
                    if (xf1s_connection != last_xf1s_connection)
                    {
                        if (xf1s_connection == Status.disconnect)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1s_tabitem.Header = "XF1-Sport";
                                xf1s_connect_status.Text = "Disconnected";
                                sport_Select.IsEnabled = false;
                                sport_Update.IsEnabled = false;

                                sport_connected_led.Fill = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                                xf1s_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                            }));
                        }
                        else if (xf1s_connection == Status.connecting)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1s_tabitem.Header = "XF1-Sport";
                                xf1s_connect_status.Text = "Connecting";
                                sport_Select.IsEnabled = false;
                                sport_Update.IsEnabled = false;

                                sport_connected_led.Fill = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                                xf1s_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                            }));
                        }
                        else if (xf1s_connection == Status.connected)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1s_tabitem.Header = "XF1-Sport ▪";
                                xf1s_connect_status.Text = "Connected";
                                sport_Select.IsEnabled = true;
                                sport_Update.IsEnabled = true;

                                sport_connected_led.Fill = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                                xf1s_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                            }));
                        }
                        else if (xf1s_connection == Status.ble_connecting)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1s_tabitem.Header = "XF1-Sport";
                                xf1s_connect_status.Text = "BLE Connecting";
                                sport_Select.IsEnabled = false;
                                sport_Update.IsEnabled = false;

                                sport_connected_led.Fill = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                                xf1s_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                            }));
                        }
                        else if (xf1s_connection == Status.ble_connected)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1s_tabitem.Header = "XF1-Sport ▪";
                                xf1s_connect_status.Text = "BLE Connected";
                                sport_Select.IsEnabled = true;
                                sport_Update.IsEnabled = true;

                                // BLE connected uses blue (25, 130, 250) instead of green, but it
                                // enables Select and Update just like a USB connection.
                                sport_connected_led.Fill = new SolidColorBrush(Color.FromRgb(25, 130, 250));
                                xf1s_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(25, 130, 250));
                            }));
                        }
                    }
                    // Kept in step with the value computed on this pass for the same reason as the
                    // ddu status above.
                    last_xf1s_connection = xf1s_connection;

                    // XF1USB
                    if (MyGameData.xf1u_usb != null && MyGameData.xf1u_usb.isConnected && MyGameData.xf1u_usb.bootload_mode)
                    {
                        // A MyGameData.xf1u_usb that is connected and in bootload mode counts as
                        // connected even with no joystick open. In that case, no joystick read
                        // happens on this pass.
                        xf1u_connection = Status.connected;
                    }
                    else if (xf1u_usb_device_Joystick == null)
                    {
                        // Reached when the object is not in bootload mode or not connected, and no
                        // joystick is open.
                        xf1u_connection = Status.disconnect;
                    }
                    else if (xf1u_usb_device_Joystick != null)
                    {
                        // Outside bootload mode, the status comes from the object's isConnected:
                        // connecting while it is false or the object is null, connected once it is
                        // true.
                        if (MyGameData.xf1u_usb != null && MyGameData.xf1u_usb.isConnected)
                        {
                            xf1u_connection = Status.connected;
                        }
                        else
                        {
                            xf1u_connection = Status.connecting;
                        }

                        try
                        {
                            var usb_joys = xf1u_usb_device_Joystick.GetCurrentState();
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1u_z_slider.Value = usb_joys.Z;
                                xf1u_rx_slider.Value = usb_joys.RotationX;
                                xf1u_ry_slider.Value = usb_joys.RotationY;
                                xf1u_rz_slider.Value = usb_joys.RotationZ;
                                xf1u_s1_slider.Value = usb_joys.Sliders[0];

                                int button_id = 0;
                                foreach (var b in xf1u_buttons_check)
                                {
                                    b.IsEnabled = usb_joys.Buttons[button_id];
                                    button_id++;
                                }
                            }));
                        }
                        catch
                        {
                            // As with the other devices, a failed read disposes the joystick and
                            // clears the field, and the status becomes disconnect on the next pass
                            // unless bootload mode applies.
                            xf1u_usb_device_Joystick.Dispose();
                            xf1u_usb_device_Joystick = null;

                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1u_z_slider.Value = 0;
                                xf1u_rx_slider.Value = 0;
                                xf1u_ry_slider.Value = 0;
                                xf1u_rz_slider.Value = 0;
                                xf1u_s1_slider.Value = 0;
                                foreach (var b in xf1u_buttons_check)
                                {
                                    b.IsEnabled = false;
                                }
                            }));
                        }
                    }

                    // xf1u is only ever given the three USB states, so those three branches cover
                    // every value it can hold.
                    if (xf1u_connection != last_xf1u_connection)
                    {
                        if (xf1u_connection == Status.disconnect)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1u_tabitem.Header = "XF1-USB";
                                xf1u_connect_status.Text = "Disconnected";
                                usb_Select.IsEnabled = false;
                                usb_Update.IsEnabled = false;

                                usb_connected_led.Fill = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                                xf1u_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                            }));
                        }
                        else if (xf1u_connection == Status.connecting)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1u_tabitem.Header = "XF1-USB";
                                xf1u_connect_status.Text = "Connecting";
                                usb_Select.IsEnabled = false;
                                usb_Update.IsEnabled = false;

                                usb_connected_led.Fill = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                                xf1u_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                            }));
                        }
                        else if (xf1u_connection == Status.connected)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1u_tabitem.Header = "XF1-USB ▪";
                                xf1u_connect_status.Text = "Connected";
                                usb_Select.IsEnabled = true;
                                usb_Update.IsEnabled = true;

                                usb_connected_led.Fill = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                                xf1u_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                            }));
                        }
                    }
                    // Kept for the next pass, so a bootload-mode connection and a joystick
                    // connection look the same to the change check.
                    last_xf1u_connection = xf1u_connection;

                    // The xf1p status is driven by MyGameData.dash, not by an object named after
                    // xf1p.
                    if (xf1p_usb_device_Joystick == null)
                    {
                        xf1p_connection = Status.disconnect;
                    }
                    else if (xf1p_usb_device_Joystick != null)
                    {
                        // An open joystick with a null or unconnected dash object shows as
                        // connecting, so the Select and Update buttons stay disabled.
                        if (MyGameData.dash != null && MyGameData.dash.isConnected)
                        {
                            xf1p_connection = Status.connected;
                        }
                        else
                        {
                            xf1p_connection = Status.connecting;
                        }
                        try
                        {
                            var usb_joys = xf1p_usb_device_Joystick.GetCurrentState();
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1p_z_slider.Value = usb_joys.Z;
                                xf1p_rx_slider.Value = usb_joys.RotationX;
                                xf1p_ry_slider.Value = usb_joys.RotationY;
                                xf1p_rz_slider.Value = usb_joys.RotationZ;
                                xf1p_s1_slider.Value = usb_joys.Sliders[0];

                                int button_id = 0;
                                foreach (var b in xf1p_buttons_check)
                                {
                                    b.IsEnabled = usb_joys.Buttons[button_id];
                                    button_id++;
                                }
                            }));
                        }
                        catch
                        {
                            // Dropping the joystick here leaves reopening to Find, which checks
                            // again within two seconds.
                            xf1p_usb_device_Joystick.Dispose();
                            xf1p_usb_device_Joystick = null;

                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1p_z_slider.Value = 0;
                                xf1p_rx_slider.Value = 0;
                                xf1p_ry_slider.Value = 0;
                                xf1p_rz_slider.Value = 0;
                                xf1p_s1_slider.Value = 0;
                                foreach (var b in xf1p_buttons_check)
                                {
                                    b.IsEnabled = false;
                                }
                            }));
                        }
                    }

                    // Like xf1u, xf1p only takes the three USB states.
                    if (xf1p_connection != last_xf1p_connection)
                    {
                        if (xf1p_connection == Status.disconnect)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1p_tabitem.Header = "XF1-Pro";
                                xf1p_connect_status.Text = "Disconnected";
                                pro_Select.IsEnabled = false;
                                pro_Update.IsEnabled = false;

                                pro_connected_led.Fill = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                                xf1p_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
                            }));
                        }
                        else if (xf1p_connection == Status.connecting)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1p_tabitem.Header = "XF1-Pro";
                                xf1p_connect_status.Text = "Connecting";
                                pro_Select.IsEnabled = false;
                                pro_Update.IsEnabled = false;

                                pro_connected_led.Fill = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                                xf1p_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(247, 67, 0));
                            }));
                        }
                        else if (xf1p_connection == Status.connected)
                        {
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                xf1p_tabitem.Header = "XF1-Pro ▪";
                                xf1p_connect_status.Text = "Connected";
                                pro_Select.IsEnabled = true;
                                pro_Update.IsEnabled = true;

                                pro_connected_led.Fill = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                                xf1p_connect_status.Foreground = new SolidColorBrush(Color.FromRgb(192, 253, 97));
                            }));
                        }
                    }
                    // This is the last device handled on the pass. The sleep that follows sets the
                    // poll rate for all of them.
                    last_xf1p_connection = xf1p_connection;

                    // Polls about every 10 ms while the page is shown, and once a second while it
                    // is hidden. The page is read on the UI thread, which owns it.
                    bool page_visible = false;
                    Application.Current.Dispatcher.Invoke(new Action(() => { page_visible = SHSectionPlugin.IsVisible; }));
                    if (page_visible == true)
                    {
                        Thread.Sleep(10);
                    }
                    else
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception e)
                {
                    // The pause comes before the log call, so a fault that repeats on every pass
                    // logs at most about once a second. The loop then continues while reader_flag
                    // is set.
                    Thread.Sleep(1000);
                    SimHub.Logging.Current.Error(e);
                }
            }
        }

        /// <summary>
        /// Opens the downloads page through the shell, and ignores any failure to start it.
        /// </summary>
        private void Check_Update_Click(object sender, RoutedEventArgs e)
        {
            string targetURL = "https://www.vendor.example/pages/downloads";
            try
            {
                System.Diagnostics.Process.Start(targetURL);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does the same as Check_Update_Click, for another button on the page.
        /// </summary>
        private void SHLinkButton_Click(object sender, RoutedEventArgs e)
        {
            string targetURL = "https://www.vendor.example/pages/downloads";
            try
            {
                System.Diagnostics.Process.Start(targetURL);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A third handler with the same body, opening the same downloads page and ignoring
        /// failures.
        /// </summary>
        private void SHLinkButton_Click_1(object sender, RoutedEventArgs e)
        {
            string targetURL = "https://www.vendor.example/pages/downloads";
            try
            {
                System.Diagnostics.Process.Start(targetURL);
            }
            catch
            {
            }
        }
    }
}
