/*
 * Streams SimHub LED output to a USB device through libusb, with a BLE link as fallback, and
 * flashes the device's firmware. Update turns the output of three RGB LED drivers (shift, status
 * and flag lights) into fields of the shared DataStruct frames. It sends them on an 11-slot
 * schedule, while readDataThread reads replies and uiUpdate refreshes labels. UsbCheck opens and
 * probes the device and sets isConnected, which controls reading, sending and updating.
 * Update_Click splits a zipped image into SWM32 pages and Telink packets; FwUpdate then drives
 * updata_status, which readDataThread also advances on device acknowledgements. End stops the
 * loops by clearing their flags.
 */
using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Linq;
using System.Threading;
using SimHub.Logging;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Controls;
using SimHub.LibUsbNative.Interop;
using SimHub.LibUsbNative.Interop.Native;
using SimHub.LibUsbNative.Interop.Windows;
using SimHub.Plugins.ProfilesCommon;
using SimHub.Plugins.DataPlugins.RGBDriver;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;
using Color = System.Drawing.Color;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// One instance owns the libusb context and device handle, the firmware-update state and the
    /// three LED drivers. Its fields are read and written from the UI thread and from the worker
    /// threads it starts.
    /// </summary>
    public class USBInterface
    {
        /// <summary>
        /// Vendor and product ids passed to libusb_open_device_with_vid_pid in UsbCheck.
        /// </summary>
        private ushort usbVID;
        private ushort usbPID;

        /// <summary>
        /// Set only by UsbCheck after a probe write. readDataThread, Update and Update_Click test
        /// it to choose the polling speed, to pick USB over BLE, and to decide whether an update
        /// may start.
        /// </summary>
        public bool isConnected;
        /// <summary>
        /// Value of isConnected at the end of the previous UsbCheck, so a connect or disconnect is
        /// logged and shown once per change.
        /// </summary>
        private bool lastConnectStatus;
        private Thread dataReadingThread;
        private Thread fwUpdateThread;
        /// <summary>
        /// Loop condition of FwUpdate. Update_Click clears it before starting a new update, and End
        /// clears it to stop a running one.
        /// </summary>
        private bool update_while_flag;

        /// <summary>
        /// Firmware image cut into 256-byte pages for the SWM32 path, with the last page padded
        /// with 0xff; swm32s_page_index counts the pages already copied.
        /// </summary>
        private List<byte[]> swm32_bin_split_page_list;
        /// <summary>
        /// The current page re-split into 9-byte pieces on each ucode pass; swm32s_ucode_index is
        /// the piece being sent.
        /// </summary>
        private List<byte[]> swm32_page_content_split_list;
        private int swm32s_page_index;
        private int swm32s_ucode_index;

        /// <summary>
        /// Firmware image cut into 16-byte packets for the Telink path;
        /// telink_825x_data_packet_index is the next packet waiting for an echo from the device.
        /// </summary>
        private List<byte[]> telink_bin_content_split_list;
        private int telink_825x_data_packet_index;

        /// <summary>
        /// State of the update state machine. init means no update is running, which lets UsbCheck
        /// probe and Update send telemetry. Update_Click, FwUpdate and readDataThread all move it.
        /// </summary>
        private UPDATA_Status updata_status = UPDATA_Status.init;

        /// <summary>
        /// Open device handle, or IntPtr.Zero when no device is open; lib_usb_dev is fetched from
        /// it when a connection is first seen.
        /// </summary>
        private IntPtr lib_usb_handle;
        private IntPtr lib_usb_dev;

        /// <summary>
        /// Slot counter, 0 to 10, of the send schedule in Update.
        /// </summary>
        private uint sent_tick = 0;

        /// <summary>
        /// Device version taken from bcdDevice; 0 after a disconnect, and left unchanged when the
        /// device reports boot mode.
        /// </summary>
        public int version = 0;
        
        private System.Windows.Controls.Button select_button;
        private SimHub.Plugins.Styles.SHButtonPrimary update_button;
        private System.Windows.Controls.TextBox bin_textBox;
        private System.Windows.Controls.Label updata_info;
        private System.Windows.Controls.ProgressBar updata_bar;
        private System.Windows.Controls.Label version_info;
        private System.Windows.Controls.CheckBox ble_enable;
        private System.Windows.Controls.TextBlock note_label;
        private System.Windows.Controls.TextBlock bleadapter_status;
        private SettingsControl SettingsControl;
        private System.Windows.Controls.Image gmae_icon;
        private System.Windows.Controls.Label profile_name;
        private SimHub.Plugins.Styles.SHLinkButton manager_button;
        private SimHub.Plugins.Styles.SHLinkButton editprofile_button;
        /// <summary>
        /// Shift-light LED driver and its profiles dialog; the status_ and flag_ groups below
        /// repeat the same pattern for the status and flag LEDs.
        /// </summary>
        private RGBLedsDriver ledsDriver = null;
        private ProfilesManager<Profile, LedsSettings> profilesManager = null;
        
        private System.Windows.Controls.Image status_gmae_icon;
        private System.Windows.Controls.Label status_profile_name;
        private SimHub.Plugins.Styles.SHLinkButton status_manager_button;
        private SimHub.Plugins.Styles.SHLinkButton status_editprofile_button;
        private RGBLedsDriver status_ledsDriver = null;
        private ProfilesManager<Profile, LedsSettings> status_profilesManager = null;
        
        private System.Windows.Controls.Image flag_gmae_icon;
        private System.Windows.Controls.Label flag_profile_name;
        private SimHub.Plugins.Styles.SHLinkButton flag_manager_button;
        private SimHub.Plugins.Styles.SHLinkButton flag_editprofile_button;
        private RGBLedsDriver flag_ledsDriver = null;
        private ProfilesManager<Profile, LedsSettings> flag_profilesManager = null;

        /// <summary>
        /// Stores the passed controls and hooks their Click handlers, then creates the three LED
        /// drivers from their settings paths and shows each current profile. It opens BLE if its
        /// box is already ticked, initialises libusb and starts the reading, UI and sending
        /// threads. The ref parameters are only read; none is reassigned here.
        /// </summary>
        public USBInterface(ushort vid,
                            ushort pid,
                            string profile_setting_path,
                            string status_profile_setting_path,
                            string flag_profile_setting_path,
                            ref SettingsControl SettingsControl,
                            ref System.Windows.Controls.TextBox bin_textBox,
                            ref System.Windows.Controls.Button select_button,
                            ref SimHub.Plugins.Styles.SHButtonPrimary update_button,
                            ref System.Windows.Controls.ProgressBar updata_bar,
                            ref System.Windows.Controls.Label updata_info,
                            ref System.Windows.Controls.Label version_info,
                            ref SimHub.Plugins.Styles.SHLinkButton manager_button,
                            ref SimHub.Plugins.Styles.SHLinkButton editprofile_button,
                            ref System.Windows.Controls.Image gmae_icon,
                            ref System.Windows.Controls.Label profile_name,
                            ref SimHub.Plugins.Styles.SHLinkButton status_manager_button,
                            ref SimHub.Plugins.Styles.SHLinkButton status_editprofile_button,
                            ref System.Windows.Controls.Image status_gmae_icon,
                            ref System.Windows.Controls.Label status_profile_name,
                            ref SimHub.Plugins.Styles.SHLinkButton flag_manager_button,
                            ref SimHub.Plugins.Styles.SHLinkButton flag_editprofile_button,
                            ref System.Windows.Controls.Image flag_gmae_icon,
                            ref System.Windows.Controls.Label flag_profile_name,
                            ref TextBlock bleadapter_status,
                            ref System.Windows.Controls.CheckBox ble_enable,
                            ref TextBlock note_label)
        {
            usbVID = vid;
            usbPID = pid;

            this.ble_enable = ble_enable;
            this.note_label = note_label;
            this.ble_enable.Click += ble_enable_combox_Checked;


            this.select_button = select_button;
            this.select_button.Click += Select_Click;

            this.update_button = update_button;
            this.update_button.Click += Update_Click;

            this.updata_info = updata_info;
            this.bin_textBox = bin_textBox;
            this.updata_bar = updata_bar;

            this.version_info = version_info;

            this.SettingsControl = SettingsControl;

            this.manager_button = manager_button;
            this.manager_button.Click += ProfilesManager_Click;
            this.editprofile_button = editprofile_button;
            this.editprofile_button.Click += EditProfile_Click;
            this.gmae_icon = gmae_icon;
            this.profile_name = profile_name;

            // The RPM driver gets null as its colour list, while the status and flag drivers get
            // fixed palettes whose colours Update decodes later; the last argument is true only
            // for this driver.
            this.ledsDriver = new RGBLedsDriver(profile_setting_path, true, null, true);
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);

            this.status_manager_button = status_manager_button;
            this.status_manager_button.Click += status_ProfilesManager_Click;
            this.status_editprofile_button = status_editprofile_button;
            this.status_editprofile_button.Click += status_EditProfile_Click;
            this.status_gmae_icon = status_gmae_icon;
            this.status_profile_name = status_profile_name;
            // Update maps these two colours to codes: Orange has red and green above zero and
            // becomes 1, Lime has only green and becomes 2.
            Color[] status_colors = { Color.Orange, Color.Lime };
            this.status_ledsDriver = new RGBLedsDriver(status_profile_setting_path, true, status_colors, false);
            this.status_profilesManager = new ProfilesManager<Profile, LedsSettings>(this.status_ledsDriver.Settings);

            this.flag_manager_button = flag_manager_button;
            this.flag_manager_button.Click += flag_ProfilesManager_Click;
            this.flag_editprofile_button = flag_editprofile_button;
            this.flag_editprofile_button.Click += flag_EditProfile_Click;
            this.flag_gmae_icon = flag_gmae_icon;
            this.flag_profile_name = flag_profile_name;
            // Update looks these seven colours up by exact ARGB value and codes them 1 to 7 in
            // this order; any other colour codes as 0.
            Color[] flag_colors = { Color.White, Color.Magenta, Color.Cyan, Color.Red, Color.Yellow, Color.Lime, Color.Blue };
            this.flag_ledsDriver = new RGBLedsDriver(flag_profile_setting_path, true, flag_colors, false);
            this.flag_profilesManager = new ProfilesManager<Profile, LedsSettings>(this.flag_ledsDriver.Settings);
            this.profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
            this.gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;
            this.status_profile_name.Content = status_ledsDriver.Settings.CurrentProfile.Name;
            this.status_gmae_icon.Source = status_ledsDriver.Settings.CurrentProfile.GameIcon;
            this.flag_profile_name.Content = flag_ledsDriver.Settings.CurrentProfile.Name;
            this.flag_gmae_icon.Source = flag_ledsDriver.Settings.CurrentProfile.GameIcon;

            this.bleadapter_status = bleadapter_status;
            if (ble_enable.IsChecked == true)
            {
                // The BLE link is shared through MyGameData.xf1s_ble, which Update and End use as
                // the fallback when USB is not connected.
                MyGameData.xf1s_ble = new bluetoothLE.BLEInterface(ref bleadapter_status);
            }

            // UsbCheck uses the context created here to open the device, and End calls libusb_exit
            // on it.
            libusbWindows.libusb_init(ref context);

            // All three loops run until End clears their flags: readDataThreadFlag for reading,
            // and UpdateFlag for both uiUpdate and Update.
            dataReadingThread = new Thread(readDataThread);
            dataReadingThread.Start();

            Thread uiUpdateThread = new Thread(uiUpdate);
            uiUpdateThread.Start();

            Thread updateThread = new Thread(Update);
            updateThread.Start();
        }

        /// <summary>
        /// Runs on each click of the BLE checkbox. A tick creates a new BLEInterface; an untick
        /// ends and drops the existing one.
        /// </summary>
        private void ble_enable_combox_Checked(object sender, RoutedEventArgs e)
        {
            if (ble_enable.IsChecked == true)
            {
                MyGameData.xf1s_ble = new bluetoothLE.BLEInterface(ref bleadapter_status);
            }
            else
            {
                if(MyGameData.xf1s_ble != null)
                {
                    MyGameData.xf1s_ble.End();
                    MyGameData.xf1s_ble = null;
                }                
            }
        }

        private void ProfilesManager_Click(object sender, RoutedEventArgs e)
        {
            // A fresh manager is built from the driver settings on each click, so the dialog lists
            // the current profiles. ProfilesManager_Close is passed as its close callback and has
            // an empty body.
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);
            this.profilesManager.ShowDialog(this.SettingsControl, new Action(this.ProfilesManager_Close));
            this.profilesManager.RefreshList();
        }
        void ProfilesManager_Close()
        {
        }
        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved right after ShowEditorWindow returns. The title string is the
            // only difference from the status and flag versions below.
            this.ledsDriver.ShowEditorWindow(this.SettingsControl, "TALTAVIO RPM LEDS");
            this.ledsDriver.SaveSettings();
        }

        private void status_ProfilesManager_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as ProfilesManager_Click, but for the status LEDs and with no close
            // callback.
            this.status_profilesManager = new ProfilesManager<Profile, LedsSettings>(this.status_ledsDriver.Settings);
            this.status_profilesManager.ShowDialog(this.SettingsControl, null);
            this.status_profilesManager.RefreshList();
        }
        void status_SettingChange(object sender, EventArgs e)
        {
            SimHub.Logging.Current.Info("status_SettingChange");
        }
        private void status_EditProfile_Click(object sender, RoutedEventArgs e)
        {
            this.status_ledsDriver.ShowEditorWindow(this.SettingsControl, "TALTAVIO STATUS LEDS");
            this.status_ledsDriver.SaveSettings();
        }

        private void flag_ProfilesManager_Click(object sender, RoutedEventArgs e)
        {
            // Same flow again, for the flag LEDs.
            this.flag_profilesManager = new ProfilesManager<Profile, LedsSettings>(this.flag_ledsDriver.Settings);
            this.flag_profilesManager.ShowDialog(this.SettingsControl, null);
            this.flag_profilesManager.RefreshList();
        }
        private void flag_EditProfile_Click(object sender, RoutedEventArgs e)
        {
            this.flag_ledsDriver.ShowEditorWindow(this.SettingsControl, "TALTAVIO FLAG LEDS");
            this.flag_ledsDriver.SaveSettings();
        }

        /// <summary>
        /// Tears down in a fixed order. It saves each LED profile set and detaches its buttons,
        /// zeroes the light and flag fields and sends the four frames once, then ends BLE, stops
        /// the loops and releases libusb. The frames go out through MyGameData.xf1s_usb, which need
        /// not be this instance.
        /// </summary>
        public void End()
        {
            if (this.ledsDriver != null)
            {
                this.ledsDriver.SaveSettings();
                this.editprofile_button.Click -= EditProfile_Click;
                this.ledsDriver.Dispose();
                this.ledsDriver = null;
            }
            if (this.profilesManager != null)
            {
                this.manager_button.Click -= ProfilesManager_Click;
                this.profilesManager = null;
            }

            if (this.status_ledsDriver != null)
            {
                this.status_ledsDriver.SaveSettings();
                this.status_editprofile_button.Click -= status_EditProfile_Click;
                this.status_ledsDriver.Dispose();
                this.status_ledsDriver = null;
            }
            if (this.status_profilesManager != null)
            {
                this.status_manager_button.Click -= status_ProfilesManager_Click;
                this.status_profilesManager = null;
            }

            if (this.flag_ledsDriver != null)
            {
                this.flag_ledsDriver.SaveSettings();
                this.flag_editprofile_button.Click -= flag_EditProfile_Click;
                this.flag_ledsDriver.Dispose();
                this.flag_ledsDriver = null;
            }
            if (this.flag_profilesManager != null)
            {
                this.flag_manager_button.Click -= flag_ProfilesManager_Click;
                this.flag_profilesManager = null;
            }

            // Only the shift-light, status-light and four flag fields are zeroed, and the frames
            // are sent right after, so the device receives these zeroed values before the links
            // close.
            DataStruct.GameData_60Hz.data.rpm_shift_light1 = 0;
            DataStruct.GameData_60Hz.data.rpm_shift_light2 = 0;
            DataStruct.GameData_60Hz.data.rpm_shift_light3 = 0;
            DataStruct.GameData_60Hz.data.sl1 = 0;
            DataStruct.GameData_60Hz.data.sl2 = 0;
            DataStruct.GameData_60Hz.data.sl3 = 0;
            DataStruct.GameData_60Hz.data.sl4 = 0;
            DataStruct.GameData_10Hz_1.data.yellow_flag = 0;
            DataStruct.GameData_10Hz_1.data.green_flag = 0;
            DataStruct.GameData_10Hz_1.data.white_flag = 0;
            DataStruct.GameData_10Hz_1.data.blue_flag = 0;

            // Each of the four frames follows the same rule as Update: USB when connected,
            // otherwise BLE if it exists and is connected, otherwise nothing is sent.
            byte[] bytes = DataStruct.GameData_60Hz.getData();
            if (MyGameData.xf1s_usb.isConnected)
            {
                MyGameData.xf1s_usb.write(bytes);
            }
            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
            {
                MyGameData.xf1s_ble.Write(bytes);
            }
            byte[] bytes1 = DataStruct.GameData_10Hz_1.getData();
            if (MyGameData.xf1s_usb.isConnected)
            {
                MyGameData.xf1s_usb.write(bytes1);
            }
            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
            {
                MyGameData.xf1s_ble.Write(bytes1);
            }

            byte[] bytes2 = DataStruct.GameData_10Hz_2.getData();
            if (MyGameData.xf1s_usb.isConnected)
            {
                MyGameData.xf1s_usb.write(bytes2);
            }
            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
            {
                MyGameData.xf1s_ble.Write(bytes2);
            }

            byte[] bytes3 = DataStruct.GameData_10Hz_3.getData();
            if (MyGameData.xf1s_usb.isConnected)
            {
                MyGameData.xf1s_usb.write(bytes3);
            }
            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
            {
                MyGameData.xf1s_ble.Write(bytes3);
            }

            // BLE is ended only after the zeroed frames have been written over it.
            if (MyGameData.xf1s_ble != null)
            {
                MyGameData.xf1s_ble.End();
                MyGameData.xf1s_ble = null;
            }

            // Clearing these flags ends uiUpdate and Update (UpdateFlag), readDataThread and
            // FwUpdate at their next loop check; the threads are not joined here.
            this.UpdateFlag = false;

            readDataThreadFlag = false;
            update_while_flag = false;

            // The handle is closed before libusb_exit. The wrapper is then disposed and set to
            // null, which makes any later UsbCheck return at once.
            if (this.lib_usb_handle !=IntPtr.Zero)
            {
                libusbWindows.libusb_close(this.lib_usb_handle);
                this.lib_usb_handle = IntPtr.Zero;
                this.lib_usb_dev = IntPtr.Zero;
            }
            libusbWindows.libusb_exit(context);
            libusbWindows.Dispose();
            libusbWindows = null;

            // Resets the version and progress controls to the same state UsbCheck shows after a
            // disconnect.
            version_info.Content = "";
            updata_bar.Value = 0;
            updata_info.Content = "0/0";
            version = 0;
        }

        /// <summary>
        /// Only fills the path box; Update_Click reads the path from there.
        /// </summary>
        private void Select_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Bin Files (*.bin)|*.bin";
            openFileDialog.Multiselect = false;
            if (openFileDialog.ShowDialog() == true)
            {
                bin_textBox.Text = openFileDialog.FileName;
            }
        }

        /// <summary>
        /// Bitwise CRC-16 with the reflected 0x8005 polynomial (0xA001), a start value of 0xFFFF
        /// and no final inversion. Each byte is fed low bit first, and the table entry is picked by
        /// the low bit of crc xor data. FwUpdate appends the result, low byte first, to each Telink
        /// packet.
        /// </summary>
        private int telink_crc16(byte[] pD)
        {
            int ret = 0xffff;
            int[] tab_crc16 = { 0x0000, 0xa001 };

            // Each byte widens to int, and the inner loop shifts out only its low 8 bits.
            foreach (int data in pD)
            {
                int tmp = data;
                for (int j = 0; j < 8; j++)
                {
                    // Example first step with byte 0x01: (0xFFFF ^ 0x01) & 1 is 0, so ret becomes
                    // 0x7FFF. A set low bit would also xor in 0xA001.
                    ret = (ret >> 1) ^ tab_crc16[(ret ^ tmp) & 0x01];
                    tmp = tmp >> 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// Prepares a firmware update from the zip chosen in the path box and starts it; the work
        /// itself runs on fwUpdateThread.
        /// </summary>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            string s = bin_textBox.Text;
            // An update still running is stopped before a new one starts.
            if (fwUpdateThread != null)
            {
                update_while_flag = false;
                // The old loop is waited for here, so it no longer drives updata_status when that
                // is reset below.
                MyGameData.JoinThread(fwUpdateThread);
            }
            // Resetting to init before the connection check means a refused update leaves UsbCheck
            // probing and Update sending as usual.
            updata_status = UPDATA_Status.init;

            // Updates go over USB only; with only BLE connected, the message is shown and nothing
            // else happens.
            if (isConnected == false)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    updata_info.Content = "Only update via USB";
                }));
                return;
            }

            // The file must be a zip archive and pass both password checks; otherwise the path is
            // cleared and no update starts.
            if (!Ionic.Zip.ZipFile.IsZipFile(s) || Ionic.Zip.ZipFile.CheckZipPassword(s, "") || !Ionic.Zip.ZipFile.CheckZipPassword(s, "FIRMWARE_ZIP_PASSWORD"))
            {
                updata_info.Content = "Invalid Firmware";
                bin_textBox.Text = "";
                return;
            }

            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(s))
            {
                // Every entry is read into memory and sorted by size alone, so a later entry of
                // the same size class replaces the list built from an earlier one.
                var entries = zip.SelectEntries("name = *.*");

                foreach (var entry in entries)
                {
                    using (var fileContentStream = new MemoryStream())
                    {
                        entry.ExtractWithPassword(fileContentStream, "FIRMWARE_ZIP_PASSWORD");
                        fileContentStream.Seek(0, SeekOrigin.Begin);
                        using (var fileonContentReader = new StreamReader(fileContentStream))
                        {
                            byte[] datas = fileContentStream.ToArray();

                            long ss = datas.Length;

                            // Images of 200000 bytes or more go to the SWM32 path in 256-byte
                            // pages, and images of 100000 bytes or less go to the Telink path
                            // below. A size between the two fills neither list.
                            if (ss >= 200000)
                            {
                                swm32s_page_index = 0;
                                swm32s_ucode_index = 0;
                                int page_length = 256;
                                swm32_bin_split_page_list = MyGameData.splitAry(datas, page_length);

                                // Pads the last page with 0xff up to 256 bytes: a last chunk of
                                // 200 bytes gets 56 bytes of padding, and a full last chunk gets
                                // none.
                                byte[] apend = new byte[page_length - swm32_bin_split_page_list.Last().Length];
                                for (int i = 0; i < apend.Length; i++)
                                {
                                    apend[i] = 0xff;
                                }
                                swm32_bin_split_page_list[swm32_bin_split_page_list.Count - 1] = swm32_bin_split_page_list.Last().Concat(apend).ToArray();
                            }
                            if (ss <= 100000)
                            {
                                telink_825x_data_packet_index = 0;
                                int content_length = 16;
                                // Same padding for the 16-byte Telink packets: a 10-byte tail gets
                                // 6 bytes of 0xff.
                                telink_bin_content_split_list = MyGameData.splitAry(datas, content_length);
                                byte[] apend = new byte[content_length - telink_bin_content_split_list.Last().Length];
                                for (int i = 0; i < apend.Length; i++)
                                {
                                    apend[i] = 0xff;
                                }
                                telink_bin_content_split_list[telink_bin_content_split_list.Count - 1] = telink_bin_content_split_list.Last().Concat(apend).ToArray();
                            }
                        }
                    }
                }
            }

            // The update always begins with the SWM32 erase. The Telink stage begins only after
            // readDataThread sees the last page copied.
            updata_status = UPDATA_Status.updata_swm32s_ready;

            fwUpdateThread = new Thread(FwUpdate);
            update_while_flag = true;
            // The flag is set just before Start so the new loop does not exit on its first check.
            fwUpdateThread.Start();
        }


        /// <summary>
        /// Runs the update state machine. Each pass shows progress, sends the frame for the current
        /// state, then sleeps 1 ms. The SWM32 states wait for readDataThread to move updata_status
        /// on a reply, so their frame is resent until then; the ucode and Telink states advance
        /// here. It returns after the end frame, or when update_while_flag is cleared.
        /// </summary>
        private void FwUpdate()
        {
            while (update_while_flag)
            {
                // Progress counts pages and packets together: with 400 of 800 pages and 50 of 100
                // packets sent, v = 100 * 450 / 900 = 50.
                double v = (100.0 * (telink_825x_data_packet_index + swm32s_page_index)) / (telink_bin_content_split_list.Count + swm32_bin_split_page_list.Count);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    updata_bar.Value = v;
                    // The label shows Telink progress, then SWM32 progress, for example
                    // 50/100:400/800.
                    updata_info.Content = (telink_825x_data_packet_index.ToString() + "/" + telink_bin_content_split_list.Count.ToString() + ":" + swm32s_page_index.ToString() + "/" + swm32_bin_split_page_list.Count.ToString());
                }));


                if (updata_status == UPDATA_Status.updata_swm32s_ready)
                {
                    // SWM32 commands are 20-byte frames: a command byte from SWM32_CMD, then zeros
                    // or data, all wrapped by SwmOtaWrite.
                    byte[] buf = new byte[20];
                    buf[0] = (byte)SWM32_CMD.ERASE_START;
                    SwmOtaWrite(buf);

                    // The erase command is resent every 10 seconds until readDataThread sees
                    // ERASE_OK and moves the state to write.
                    Thread.Sleep(10000);
                }
                else if (updata_status == UPDATA_Status.updata_swm32s_write)
                {
                    // There is no extra sleep here, so WRITE_START is resent on every pass, about
                    // every 1 ms, until WRITE_OK arrives.
                    byte[] buf = new byte[20];
                    buf[0] = (byte)SWM32_CMD.WRITE_START;
                    SwmOtaWrite(buf);
                }
                else if (updata_status == UPDATA_Status.updata_swm32s_ucode)
                {
                    // The page is re-split on every pass. A 256-byte page gives 28 pieces of 9
                    // bytes and one of 4, so 29 ucode frames per page.
                    byte[] bs_page = swm32_bin_split_page_list[swm32s_page_index];
                    swm32_page_content_split_list = MyGameData.splitAry(bs_page, 9);
                    byte[] content = swm32_page_content_split_list[swm32s_ucode_index];
                    int length = content.Count();

                    // A short last piece is zero-padded to 9 bytes for encoding, but length keeps
                    // the real count: the 4-byte tail gets 5 zero bytes and is sent with length
                    // character 4 + 0x20 = '$'.
                    if (length < 9)
                    {
                        byte[] ret = new byte[9 - content.Count()];
                        for (int i = 0; i < ret.Length; i++)
                        {
                            ret[i] = 0x00;
                        }
                        content = content.Concat(ret).ToArray();
                    }

                    // The checksum is taken over the padded 9 bytes and written as at least three
                    // decimal digits, so 42 becomes "042".
                    string checksum = MyGameData.checksum(content).ToString().PadLeft(3, '0');

                    byte[] data = MyGameData.uuencode(content);
                    string str = Encoding.Default.GetString(data);
                    byte[] havetoadd = { (byte)(length + 0x20) };
                    string get_length = Encoding.ASCII.GetString(havetoadd);
                    // Line layout: one length character, the encoded text, a space and the
                    // checksum.
                    str = get_length + str + " " + checksum;
                    // Frame prefix: the command byte, then the piece index low byte first, so
                    // index 28 gives 0x1C, 0x00.
                    byte[] cmd = { (byte)SWM32_CMD.W_UCODE_START, (byte)(swm32s_ucode_index & 0xff), (byte)((swm32s_ucode_index >> 8) & 0xff) };
                    byte[] strbyte = System.Text.Encoding.ASCII.GetBytes(str);
                    strbyte = cmd.Concat(strbyte).ToArray();
                    SwmOtaWrite(strbyte);

                    // Pieces are sent back to back without waiting for W_UCODE_OK, which
                    // readDataThread does not act on. After the last piece, the state moves to
                    // copy and the loop waits 100 ms.
                    swm32s_ucode_index = swm32s_ucode_index + 1;
                    if (swm32s_ucode_index == swm32_page_content_split_list.Count)
                    {
                        swm32s_ucode_index = 0;
                        updata_status = UPDATA_Status.updata_swm32s_copy;
                        Thread.Sleep(100);
                    }
                }
                else if (updata_status == UPDATA_Status.updata_swm32s_copy)
                {
                    // Page 5 gives "copy 00005". Padding with NUL to 19 characters plus the
                    // command byte makes a 20-byte frame like the others.
                    string s = swm32s_page_index.ToString().PadLeft(5, '0');
                    string pagestr = "copy " + s;
                    pagestr = pagestr.PadRight(19, (char)0x00);
                    byte[] cmd = { (byte)SWM32_CMD.COPY_START };
                    byte[] pagestrbyte = System.Text.Encoding.ASCII.GetBytes(pagestr);
                    pagestrbyte = cmd.Concat(pagestrbyte).ToArray();
                    SwmOtaWrite(pagestrbyte);

                    // COPY_START is resent every 100 ms until readDataThread sees COPY_OK, which
                    // moves on to the next page or to the Telink stage, or COPY_ERROR, which sends
                    // the same page again starting from write.
                    Thread.Sleep(100);
                }
                else if (updata_status == UPDATA_Status.updata_825x_start)
                {
                    // The Telink start frame is sent once, and the state moves straight to writing
                    // without waiting for a reply.
                    byte[] buf = new byte[] { 0x01, 0xff };
                    OtaWrite(buf);
                    updata_status = UPDATA_Status.updata_825x_write;
                }
                else if (updata_status == UPDATA_Status.updata_825x_write)
                {
                    // Packet layout: index low byte first, then the 16 image bytes, then the
                    // CRC-16 of those 18 bytes low byte first, 20 bytes in all.
                    byte[] l = { (byte)(telink_825x_data_packet_index & 0xff), (byte)((telink_825x_data_packet_index >> 8) & 0xff) };
                    byte[] r = telink_bin_content_split_list[telink_825x_data_packet_index];

                    byte[] src = l.Concat(r).ToArray();
                    byte[] dst = new byte[src.Count() + 2];
                    src.CopyTo(dst, 0);

                    int crc_code = telink_crc16(src);
                    dst[dst.Count() - 2] = (byte)(crc_code & 0xff);
                    dst[dst.Count() - 1] = (byte)((crc_code >> 8) & 0xff);
                    OtaWrite(dst);

                    // readDataThread fills usb_cmd from the last reply. The index advances only
                    // when bytes 1 and 2 echo this packet's index; otherwise the same packet is
                    // resent on the next pass.
                    if ((usb_cmd[1] == l[0]) && (usb_cmd[2] == l[1]))
                    {
                        telink_825x_data_packet_index = telink_825x_data_packet_index + 1;
                        if (telink_825x_data_packet_index == telink_bin_content_split_list.Count)
                        {
                            updata_status = UPDATA_Status.updata_825x_end;
                        }
                    }
                }
                else if (updata_status == UPDATA_Status.updata_825x_end)
                {
                    // The end frame carries the last packet index and its bitwise complement: with
                    // 100 packets, cnt is 99 (0x0063) and ~cnt gives the low bytes 0x9C, 0xFF.
                    int cnt = telink_bin_content_split_list.Count - 1;
                    int idx = ~cnt;

                    byte[] buf = { 0x02, 0xff, (byte)(cnt & 0xff), (byte)((cnt >> 8) & 0xff), (byte)(idx & 0xff), (byte)((idx >> 8) & 0xff) };
                    OtaWrite(buf);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        updata_info.Content = "Success";
                    }));

                    Thread.Sleep(200);

                    // Back to init, so UsbCheck probes again and Update resumes sending telemetry.
                    updata_status = UPDATA_Status.init;

                    return;
                }

                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Opens the device if needed, probes it with a 64-byte zero write, sets isConnected and
        /// acts once on each change of state. A null libusbWindows means End has run, so the method
        /// does nothing.
        /// </summary>
        public void UsbCheck()
        {
            if (libusbWindows == null)
            {
                return;
            }

            if (this.lib_usb_handle == IntPtr.Zero)
            {
                this.lib_usb_handle = libusbWindows.libusb_open_device_with_vid_pid(context, usbVID, usbPID);
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    // Interface 0 is claimed before any bulk transfer on the new handle.
                    libusbWindows.libusb_claim_interface(this.lib_usb_handle, 0);
                }
            }
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                byte[] bytes = new byte[64];
                // The probe is skipped during an update so it does not mix with update frames;
                // check_usb_connected_ret then keeps its last result.
                if (updata_status == UPDATA_Status.init)
                {
                    check_usb_connected_ret = write(bytes);
                }
            }

            if (this.lib_usb_handle != IntPtr.Zero && check_usb_connected_ret == Result.Success)
            {
                this.isConnected = true;
            }
            else
            {
                // When the probe fails or no device is open, any open handle is closed. The whole
                // libusb context is then exited and created again before the next attempt.
                this.isConnected = false;
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    libusbWindows.libusb_close(this.lib_usb_handle);
                    this.lib_usb_handle = IntPtr.Zero;
                    this.lib_usb_dev = IntPtr.Zero;
                    libusbWindows.libusb_exit(context);

                    libusbWindows.Dispose();
                    context = IntPtr.Zero;
                    libusbWindows.libusb_init(ref context);
                }
            }


            // Only a change since the last call is acted on, so logs and label updates are not
            // repeated on every call.
            if (this.isConnected != lastConnectStatus)
            {
                if (this.isConnected)
                {
                    SimHub.Logging.Current.Info("  Found Taltavio XF1 USB Device");
                    // The descriptor is read only on connect; lib_usb_dev stays set until the
                    // handle is closed.
                    this.lib_usb_dev = libusbWindows.libusb_get_device(this.lib_usb_handle);
                    DeviceDescriptor descriptor = new DeviceDescriptor();
                    libusbWindows.libusb_get_device_descriptor(this.lib_usb_dev, ref descriptor);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // A bcdDevice of 100 or more is shown as "Boot" and leaves version
                        // unchanged. Below that, a value such as 12 shows "v12" and sets version
                        // to 12.
                        if (descriptor.bcdDevice >= 100)
                        {
                            version_info.Content = "Boot";
                        }
                        else
                        {
                            version_info.Content = "v" + descriptor.bcdDevice;
                            version = descriptor.bcdDevice;
                        }
                    })) ;
                }
                else
                {
                    SimHub.Logging.Current.Error("  No available Taltavio USB Device found");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        version_info.Content = "";
                        updata_bar.Value = 0;
                        updata_info.Content = "0/0";
                        version = 0;
                    })) ;
                }
            }
            lastConnectStatus = this.isConnected;
        }

        /// <summary>
        /// Wrapper around the native libusb calls, together with the context it initialises; End
        /// disposes the wrapper and sets it to null.
        /// </summary>
        LibUsbWindows libusbWindows = new LibUsbWindows();
        IntPtr context = IntPtr.Zero;
        void _deviceAction(IntPtr x)
        {
        }

        /// <summary>
        /// Result of the latest probe write in UsbCheck. It starts as Other, so nothing counts as
        /// connected before the first probe.
        /// </summary>
        private Result check_usb_connected_ret = Result.Other;
        /// <summary>
        /// Bytes 11 to 14 of the last reply payload, written by readDataThread and read by FwUpdate
        /// to match Telink packet echoes.
        /// </summary>
        private byte[] usb_cmd = new byte[4];
        /// <summary>
        /// Loop flag for both uiUpdate and Update; End clears it.
        /// </summary>
        private bool UpdateFlag = true;
        /// <summary>
        /// Colour buffers sized for 12 shift LEDs, 4 status LEDs and 3 flag LEDs at 3 bytes each;
        /// Update replaces them on each pass.
        /// </summary>
        private byte[] ledColorByte = new byte[36];
        private byte[] status_ledColorByte = new byte[12];
        private byte[] flag_ledColorByte = new byte[9];

        /// <summary>
        /// Sends a payload of up to 64 bytes after a leading 0x14 byte as one 65-byte bulk transfer
        /// to endpoint 0x05. Shorter payloads are zero-padded; longer ones make Array.Copy throw.
        /// It returns Other when no handle is open, and a timeout of 0 makes libusb wait without
        /// limit.
        /// </summary>
        public Result write(byte[] bytes)
        {
            Result ret = Result.Other;
            byte[] buf = new byte[65];
            buf[0] = 0x14;
            Array.Copy(bytes, 0, buf, 1, bytes.Length);
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, buf, 65, out int pInt, 0);
            }

            return ret;
        }

        /// <summary>
        /// Frames Telink update data: ten fixed bytes go before the payload, leaving 54 bytes for
        /// it in the 64-byte body. The transfer result is discarded, so progress depends on device
        /// replies.
        /// </summary>
        public void OtaWrite(byte[] bytes)
        {
            byte[] salt = { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09 };
            bytes = salt.Concat(bytes).ToArray();
            byte[] buf = new byte[65];
            buf[0] = 0x14;
            Array.Copy(bytes, 0, buf, 1, bytes.Length);
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, buf, 65, out int pInt, 0);
            }
        }

        public void SwmOtaWrite(byte[] bytes)
        {
            // Same framing as OtaWrite, with the ten fixed bytes in the other order, used for
            // SWM32 update frames.
            byte[] salt = { 0x09, 0x08, 0x07, 0x06, 0x05, 0x04, 0x03, 0x02, 0x01, 0x00 };
            bytes = salt.Concat(bytes).ToArray();
            byte[] buf = new byte[65];
            buf[0] = 0x14;
            Array.Copy(bytes, 0, buf, 1, bytes.Length);
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, buf, 65, out int pInt, 0);
            }
        }

        private bool readDataThreadFlag = true;
        /// <summary>
        /// Polls endpoint 0x84, an IN endpoint by USB addressing, every 1 ms while connected and
        /// every second otherwise. Each reply is copied into usb_cmd and, when it is an SWM32
        /// acknowledgement, moves updata_status.
        /// </summary>
        private void readDataThread()
        {
            while (readDataThreadFlag)
            {
                try
                {
                    if (this.isConnected == true)
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    byte[] recv_buff = new byte[65];
                    byte[] bytes = new byte[64];
                    if (this.lib_usb_handle != IntPtr.Zero)
                    {
                        Result ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x84, recv_buff, 65, out int pInt, 0);

                        if (ret == Result.Success)
                        {
                            // The first received byte is dropped, so bytes[11] is recv_buff[12].
                            Array.Copy(recv_buff, 1, bytes, 0, bytes.Length);
                            usb_cmd[0] = bytes[11];
                            usb_cmd[1] = bytes[12];
                            usb_cmd[2] = bytes[13];
                            usb_cmd[3] = bytes[14];

                            // An SWM32 reply has 0x05, 0xFE, a non-zero command code and 0x00 in
                            // usb_cmd; other replies only update usb_cmd. W_UCODE_OK matches but
                            // changes nothing, since FwUpdate steps through the pieces by itself.
                            if ((usb_cmd[0] == 0x05) && (usb_cmd[1] == 0xfe) && (usb_cmd[3] == 0x00) && (usb_cmd[2] >0))
                            {
                                SWM32_CMD cmd = (SWM32_CMD)usb_cmd[2];

                                if ((updata_status == UPDATA_Status.updata_swm32s_ready) && (cmd == SWM32_CMD.ERASE_OK))
                                {
                                    updata_status = UPDATA_Status.updata_swm32s_write;
                                }
                                else if ((updata_status == UPDATA_Status.updata_swm32s_write) && (cmd == SWM32_CMD.WRITE_OK))
                                {
                                    updata_status = UPDATA_Status.updata_swm32s_ucode;
                                }
                                else if ((updata_status == UPDATA_Status.updata_swm32s_ucode) && (cmd == SWM32_CMD.W_UCODE_OK))
                                {
                                }
                                else if ((updata_status == UPDATA_Status.updata_swm32s_copy) && (cmd == SWM32_CMD.COPY_OK))
                                {
                                    // A copied page advances the page index. After the last page
                                    // the Telink stage starts; otherwise the next page begins
                                    // again at WRITE_START.
                                    swm32s_page_index = swm32s_page_index + 1;
                                    if (swm32s_page_index == swm32_bin_split_page_list.Count)
                                    {
                                        updata_status = UPDATA_Status.updata_825x_start;
                                    }
                                    else
                                    {
                                        updata_status = UPDATA_Status.updata_swm32s_write;
                                    }
                                }
                                else if ((updata_status == UPDATA_Status.updata_swm32s_copy) && (cmd == SWM32_CMD.COPY_ERROR))
                                {
                                    // On COPY_ERROR the page index stays the same, so the same
                                    // page is written again; FwUpdate has already reset the piece
                                    // index to 0.
                                    updata_status = UPDATA_Status.updata_swm32s_write;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and the loop pauses for a second instead of ending.
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }
        /// <summary>
        /// Flattens colours into R, G, B bytes and drops alpha: Orange then Lime gives 255,165,0,
        /// 0,255,0.
        /// </summary>
        private byte[] color2ByteArray(Color[] colors)
        {
            int length = colors.Length;
            byte[] data = new byte[length * 3];
            int j = 0;
            for (int i = 0; i < length; i++)
            {
                data[j++] = colors[i].R;
                data[j++] = colors[i].G;
                data[j++] = colors[i].B;
            }
            return data;
        }


        /// <summary>
        /// Last profile names and game codes seen by uiUpdate, one set per LED driver, so labels
        /// and icons are set only when they change.
        /// </summary>
        string last_game1_code = null;
        string last_game2_code = null;
        string last_game3_code = null;
        string last_profile_name1 = null;
        string last_profile_name2 = null;
        string last_profile_name3 = null;
        /// <summary>
        /// Starts true, so a box that is unticked at start counts as a change on the first pass.
        /// </summary>
        bool last_ble_enable = true;
        /// <summary>
        /// Passes left to show the BLE note; 40 passes of 200 ms keep it visible for about 8
        /// seconds.
        /// </summary>
        int info_time = 0;
        /// <summary>
        /// Every 200 ms, on the UI thread, refreshes the three profile names and icons and the BLE
        /// note, until UpdateFlag is cleared.
        /// </summary>
        private void uiUpdate()
        {
            while (UpdateFlag)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    if (ledsDriver != null)     //rpm_shift_light
                    {
                        if (last_profile_name1 != ledsDriver.Settings.CurrentProfile.Name)
                        {
                            profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
                        }
                        last_profile_name1 = ledsDriver.Settings.CurrentProfile.Name;
                        if (last_game1_code != ledsDriver.Settings.CurrentProfile.GameCode)
                        {
                            gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;
                        }
                        last_game1_code = ledsDriver.Settings.CurrentProfile.GameCode;
                    }
                    if (status_ledsDriver != null)      //two-color flag
                    {
                        if (last_profile_name2 != status_ledsDriver.Settings.CurrentProfile.Name)
                        {
                            status_profile_name.Content = status_ledsDriver.Settings.CurrentProfile.Name;
                        }
                        last_profile_name2 = status_ledsDriver.Settings.CurrentProfile.Name;
                        if (last_game2_code != status_ledsDriver.Settings.CurrentProfile.GameCode)
                        {
                            status_gmae_icon.Source = status_ledsDriver.Settings.CurrentProfile.GameIcon;
                        }
                        last_game2_code = status_ledsDriver.Settings.CurrentProfile.GameCode;
                    }
                    if (flag_ledsDriver != null)      //multi-color flag
                    {
                        if (last_profile_name3 != flag_ledsDriver.Settings.CurrentProfile.Name)
                        {
                            flag_profile_name.Content = flag_ledsDriver.Settings.CurrentProfile.Name;
                        }
                        last_profile_name3 = flag_ledsDriver.Settings.CurrentProfile.Name;
                        if (last_game3_code != flag_ledsDriver.Settings.CurrentProfile.GameCode)
                        {
                            flag_gmae_icon.Source = flag_ledsDriver.Settings.CurrentProfile.GameIcon;
                        }
                        last_game3_code = flag_ledsDriver.Settings.CurrentProfile.GameCode;
                    }
                    bool ble_sw = ble_enable.IsChecked.Value;
                    if (last_ble_enable != ble_sw)
                    {
                        info_time = 40;
                    }
                    // The note shows only while the box is ticked. Any toggle restarts the 40-pass
                    // count, and unticking hides the note at once.
                    if (info_time > 0 && ble_sw)
                    {
                        note_label.Visibility = Visibility.Visible;
                        info_time--;
                    }
                    else
                    {
                        note_label.Visibility = Visibility.Collapsed;
                    }
                    last_ble_enable = ble_sw;
                }));
                Thread.Sleep(200);
            }

        }

        /// <summary>
        /// Each pass turns the three drivers' LED colours into fields of DataStruct.GameData_60Hz,
        /// then sends one frame from the 11-slot schedule over USB or, failing that, over BLE.
        /// Sending pauses while an update runs.
        /// </summary>
        private void Update()
        {
            while (UpdateFlag)
            {
                try
                {
                    byte[] data;
                    if (ledsDriver != null)
                    {
                        Color[] colors = ledsDriver.GetResult();
                        data = color2ByteArray(colors);
                        // A fresh zeroed buffer on each pass means LEDs past the end of the
                        // driver's list read as off, and colours beyond 12 LEDs are cut.
                        this.ledColorByte = new byte[36];
                        int length1 = this.ledColorByte.Length;
                        if (length1 >= data.Length)
                        {
                            length1 = data.Length;
                        }
                        Array.Copy(data, 0, this.ledColorByte, 0, length1);


                        // The 12 LEDs form three groups of four, one group per rpm_shift_light
                        // field.
                        byte[] ledColorByteA = new byte[12];
                        byte[] ledColorByteB = new byte[12];
                        byte[] ledColorByteC = new byte[12];
                        Array.Copy(ledColorByte, 0, ledColorByteA, 0, 12);
                        Array.Copy(ledColorByte, 12, ledColorByteB, 0, 12);
                        Array.Copy(ledColorByte, 24, ledColorByteC, 0, 12);

                        DataStruct.GameData_60Hz.data.rpm_shift_light1 = 0;
                        // Bit i is set when LED i of the group has any non-zero channel: LEDs 0
                        // and 2 lit give 0b0101 = 5.
                        for (int i = 0; i < 4; i++)
                        {
                            if ((ledColorByteA[3 * i] + ledColorByteA[3 * i + 1] + ledColorByteA[3 * i + 2]) > 0)
                            {
                                DataStruct.GameData_60Hz.data.rpm_shift_light1 |= (1U << i);
                            }
                        }

                        DataStruct.GameData_60Hz.data.rpm_shift_light2 = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            if ((ledColorByteB[3 * i] + ledColorByteB[3 * i + 1] + ledColorByteB[3 * i + 2]) > 0)
                            {
                                DataStruct.GameData_60Hz.data.rpm_shift_light2 |= (1U << i);
                            }
                        }

                        DataStruct.GameData_60Hz.data.rpm_shift_light3 = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            if ((ledColorByteC[3 * i] + ledColorByteC[3 * i + 1] + ledColorByteC[3 * i + 2]) > 0)
                            {
                                DataStruct.GameData_60Hz.data.rpm_shift_light3 |= (1U << i);
                            }
                        }
                    }

                    if (status_ledsDriver != null)
                    {
                        Color[] status_colors = status_ledsDriver.GetResult();
                        data = color2ByteArray(status_colors);
                        this.status_ledColorByte = new byte[12];
                        int length2 = this.status_ledColorByte.Length;
                        if (length2 >= data.Length)
                        {
                            length2 = data.Length;
                        }
                        Array.Copy(data, 0, this.status_ledColorByte, 0, length2);
                        DataStruct.GameData_60Hz.data.sl1 = 0;
                        DataStruct.GameData_60Hz.data.sl2 = 0;
                        DataStruct.GameData_60Hz.data.sl3 = 0;
                        DataStruct.GameData_60Hz.data.sl4 = 0;

                        int i;
                        //flag1
                        i = 0;
                        // Red and green both above zero, as with Orange, give 1; green alone, as
                        // with Lime, gives 2; anything else leaves 0.
                        if ((status_ledColorByte[3 * i] > 0) && (status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl1 = 1;
                        }
                        else if ((status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl1 = 2;
                        }

                        //flag2
                        i = 1;
                        if ((status_ledColorByte[3 * i] > 0) && (status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl2 = 1;
                        }
                        else if ((status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl2 = 2;
                        }

                        //flag3
                        i = 3;
                        // sl3 is read from LED 3 and sl4 from LED 2, so these two fields are
                        // swapped relative to LED order.
                        if ((status_ledColorByte[3 * i] > 0) && (status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl3 = 1;
                        }
                        else if ((status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl3 = 2;
                        }

                        //flag4
                        i = 2;
                        if ((status_ledColorByte[3 * i] > 0) && (status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl4 = 1;
                        }
                        else if ((status_ledColorByte[3 * i + 1] > 0))
                        {
                            DataStruct.GameData_60Hz.data.sl4 = 2;
                        }
                    }

                    if (flag_ledsDriver != null)
                    {
                        Color[] flag_colors = flag_ledsDriver.GetResult();
                        data = color2ByteArray(flag_colors);
                        this.flag_ledColorByte = new byte[9];
                        int length3 = this.flag_ledColorByte.Length;
                        if (length3 >= data.Length)
                        {
                            length3 = data.Length;
                        }
                        Array.Copy(data, 0, this.flag_ledColorByte, 0, length3);
                        // Each flag LED's three bytes are rebuilt as an opaque colour so they
                        // compare exactly with the palette.
                        Color flag1 = Color.FromArgb(255, flag_ledColorByte[0], flag_ledColorByte[1], flag_ledColorByte[2]);
                        Color flag2 = Color.FromArgb(255, flag_ledColorByte[3], flag_ledColorByte[4], flag_ledColorByte[5]);
                        Color flag3 = Color.FromArgb(255, flag_ledColorByte[6], flag_ledColorByte[7], flag_ledColorByte[8]);

                        int flag1_data = 0;
                        int flag2_data = 0;
                        int flag3_data = 0;
                        // Codes follow the flag palette order: White 1, Magenta 2, Cyan 3, Red 4,
                        // Yellow 5, Lime 6, Blue 7. Unmatched or blended colours give 0.
                        if (flag1.ToArgb() == Color.White.ToArgb())
                        {
                            flag1_data = 1;
                        }
                        else if (flag1.ToArgb() == Color.Magenta.ToArgb())
                        {
                            flag1_data = 2;
                        }
                        else if (flag1.ToArgb() == Color.Cyan.ToArgb())
                        {
                            flag1_data = 3;
                        }
                        else if (flag1.ToArgb() == Color.Red.ToArgb())
                        {
                            flag1_data = 4;
                        }
                        else if (flag1.ToArgb() == Color.Yellow.ToArgb())
                        {
                            flag1_data = 5;
                        }
                        else if (flag1.ToArgb() == Color.Lime.ToArgb())
                        {
                            flag1_data = 6;
                        }
                        else if (flag1.ToArgb() == Color.Blue.ToArgb())
                        {
                            flag1_data = 7;
                        }

                        if (flag2.ToArgb() == Color.White.ToArgb())
                        {
                            flag2_data = 1;
                        }
                        else if (flag2.ToArgb() == Color.Magenta.ToArgb())
                        {
                            flag2_data = 2;
                        }
                        else if (flag2.ToArgb() == Color.Cyan.ToArgb())
                        {
                            flag2_data = 3;
                        }
                        else if (flag2.ToArgb() == Color.Red.ToArgb())
                        {
                            flag2_data = 4;
                        }
                        else if (flag2.ToArgb() == Color.Yellow.ToArgb())
                        {
                            flag2_data = 5;
                        }
                        else if (flag2.ToArgb() == Color.Lime.ToArgb())
                        {
                            flag2_data = 6;
                        }
                        else if (flag2.ToArgb() == Color.Blue.ToArgb())
                        {
                            flag2_data = 7;
                        }

                        if (flag3.ToArgb() == Color.White.ToArgb())
                        {
                            flag3_data = 1;
                        }
                        else if (flag3.ToArgb() == Color.Magenta.ToArgb())
                        {
                            flag3_data = 2;
                        }
                        else if (flag3.ToArgb() == Color.Cyan.ToArgb())
                        {
                            flag3_data = 3;
                        }
                        else if (flag3.ToArgb() == Color.Red.ToArgb())
                        {
                            flag3_data = 4;
                        }
                        else if (flag3.ToArgb() == Color.Yellow.ToArgb())
                        {
                            flag3_data = 5;
                        }
                        else if (flag3.ToArgb() == Color.Lime.ToArgb())
                        {
                            flag3_data = 6;
                        }
                        else if (flag3.ToArgb() == Color.Blue.ToArgb())
                        {
                            flag3_data = 7;
                        }

                        // Packs three 3-bit codes into 9 bits, then splits them into the frame
                        // fields. Red, Yellow and Blue give 256 + 40 + 7 = 303 (0x12F), so flag1 =
                        // 1, flag2 = 2 and flag3 = 15.
                        int flag_data = (flag1_data << 6) | (flag2_data << 3) | (flag3_data);
                        DataStruct.GameData_60Hz.data.flag1 = (UInt32)((flag_data >> 8) & 1);
                        DataStruct.GameData_60Hz.data.flag2 = (UInt32)((flag_data >> 4) & 0xf);
                        DataStruct.GameData_60Hz.data.flag3 = (UInt32)((flag_data >> 0) & 0xf);
                    }

                    // With no USB and a BLE link that exists but is down, the pass ends after a
                    // second. With neither link, the pass goes on and the send branches below skip
                    // both.
                    if (this.isConnected == false)
                    {
                        if (MyGameData.xf1s_ble != null && MyGameData.xf1s_ble.isConnected == false)
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }
                    // While an update runs, no telemetry is sent, so the USB link carries only
                    // update frames.
                    if (updata_status != UPDATA_Status.init)
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }


                    byte[] bytes;
                    // Over 11 slots, the 60 Hz frame goes out in 8 and each 10 Hz frame once: slot
                    // 0 sends 10Hz_1, slot 4 sends 10Hz_2, slot 8 sends 10Hz_3, and all other
                    // slots send 60Hz.
                    switch (sent_tick)
                    {
                        case 0:
                            bytes = DataStruct.GameData_10Hz_1.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                        case 1:
                        case 2:
                        case 3:
                            bytes = DataStruct.GameData_60Hz.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                        case 4:
                            bytes = DataStruct.GameData_10Hz_2.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                        case 5:
                        case 6:
                        case 7:
                            bytes = DataStruct.GameData_60Hz.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                        case 8:
                            bytes = DataStruct.GameData_10Hz_3.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                        case 9:
                        case 10:
                            bytes = DataStruct.GameData_60Hz.getData();
                            if (this.isConnected)
                            {
                                write(bytes);
                            }
                            else if ((MyGameData.xf1s_ble != null) && (MyGameData.xf1s_ble.isConnected))
                            {
                                MyGameData.xf1s_ble.Write(bytes);
                            }
                            sent_tick = sent_tick + 1;
                            break;
                    }

                    // The cycle starts again once slot 10 has been sent.
                    if (sent_tick == 11)
                    {
                        sent_tick = 0;
                    }

                    // Slots are 10 ms apart on USB and 18 ms apart otherwise, plus send time, so a
                    // full 11-slot cycle on USB takes at least 110 ms.
                    if (this.isConnected == true)
                    {
                        System.Threading.Thread.Sleep(10);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(18);
                    }
                }
                catch (Exception ex)
                {
                    // A failing pass is logged and retried after a second. sent_tick keeps its
                    // value, so the schedule resumes where it stopped.
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                    continue;
                }

            }
        }

    }
}
