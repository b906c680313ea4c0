using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using Newtonsoft.Json.Linq;
using SimHub.Plugins;
using SimHub.Plugins.OutputPlugins.GraphicalDash;
using SimHub.Plugins.OutputPlugins.GraphicalDash.UI;
using SimHub.LibUsbNative.Interop;
using SimHub.LibUsbNative.Interop.Windows;
using SimHub.Plugins.ProfilesCommon;
using SimHub.Plugins.DataPlugins.RGBDriver;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;
using Color = System.Drawing.Color;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// Drives a dash-screen device (XF1-Pro or DDU800) over USB: streams the chosen dashboard to
    /// its screen, sends its settings and LED colours, and updates its SWM32 firmware.
    ///
    /// Packets, all little-endian, each starting with its frameHeader code:
    /// - 64-byte frames on OUT endpoint 0x05 (see write), payload zero-filled:
    ///   setting      [4, screen brightness 0..100, LED brightness 0..100]
    ///   encoderwidth [12, pulse width 1..100 ms]
    ///   clutchpaddle [10, bite point on 0/1, bite point 0..100 %]
    ///   optionpaddle [11, option buttons on 0/1]
    ///   getsetting   [13]; the device answers with one setting, encoderwidth, clutchpaddle and
    ///                optionpaddle frame each, laid out as above (the DDU800 only with setting).
    ///   led          [3, first LED index, LED count n (at most 20), n R,G,B triples]
    ///   img_end, img_end_full_frame, show_poweroff_logo [code] alone.
    ///   fw_null      [255], a frame the device ignores, used as the connection probe.
    ///   swm_fw_*     see FwUpdate; the device answers each with [code, swm_errorHeader].
    /// - img_start as one bulk transfer of any length (see SendRect):
    ///   [1, x (16), y (16), width (16), height (16), coded length n (32), n bytes of ENCODER
    ///   output]. The screen keeps the rectangle once img_end follows, and shows the whole frame
    ///   once img_end_full_frame follows.
    /// - Replies are 64-byte frames read on IN endpoint 0x84.
    /// </summary>
    public class DashboardInterface
    {
        private ushort usbVID;
        private ushort usbPID;
        private bool is_xf1p;
        private string device_title;

        public bool isConnected;
        private bool lastConnectStatus;
        public int version = 0;

        private Thread dataReadingThread;
        private Thread dashThread;
        private Thread ledThread;
        private Thread uiUpdateThread;
        private Thread fwUpdateThread;
        private bool readDataThreadFlag = true;
        private bool dash_while_flag = true;
        private bool UpdateFlag = true;
        private bool update_while_flag;

        private List<byte[]> swm32_bin_split_page_list;
        private List<byte[]> swm32_page_content_split_list;
        private int swm32_bin_length;
        private int swm32s_page_index;
        private int swm32s_ucode_index;
        private bool swm32s_synced;

        private UPDATA_Status updata_status = UPDATA_Status.init;

        private LibUsbWindows libusbWindows = new LibUsbWindows();
        private IntPtr context = IntPtr.Zero;
        private IntPtr lib_usb_handle;
        private IntPtr lib_usb_dev;
        private Result check_usb_connected_ret = Result.Other;
        // The dashboard, LED, settings and firmware traffic come from different threads; one
        // transfer at a time keeps each packet whole on the OUT endpoint.
        private object usb_lock = new object();

        private SettingsControl SettingsControl;
        private DashboardCombobox dash_comboBox;
        private DashboardCombobox idle_dash_comboBox;
        private CheckBox idle_enable;
        private RadioButton idle_poweroff;
        private RadioButton idle_usedashboard;
        private Slider screen_brightness_slider;
        private NumericUpDown screen_brightness_value;
        private Slider led_brightness_slider;
        private NumericUpDown led_brightness_value;
        private NumericUpDown screen_brightness_step;
        private NumericUpDown led_brightness_step;
        private Slider encoder_width_slider;
        private NumericUpDown encoder_width_value;
        private CheckBox bitpoint_enable;
        private Slider bitpoint_slider;
        private NumericUpDown bitpoint_value;
        private CheckBox optionbutton_enable;
        private SimHub.Plugins.Styles.SHLinkButton manager_button;
        private SimHub.Plugins.Styles.SHLinkButton editprofile_button;
        private System.Windows.Controls.Image gmae_icon;
        private System.Windows.Controls.Label profile_name;
        private System.Windows.Controls.TextBox bin_textBox;
        private System.Windows.Controls.Button select_button;
        private SimHub.Plugins.Styles.SHButtonPrimary update_button;
        private CheckBox dithering_enable;
        private System.Windows.Controls.ProgressBar updata_bar;
        private System.Windows.Controls.Label updata_info;
        private System.Windows.Controls.Label version_info;
        private CheckBox cyc_favorites;
        private ComboBox fps_comboBox;
        private TextBlock note_label;
        private RGBLedsDriver ledsDriver = null;
        private ProfilesManager<Profile, LedsSettings> profilesManager = null;

        // The dash combo box's dashboard and its shown screen, the idle one, and the one the
        // stream last showed (the one A..D buttons go to).
        private DashboardRenderer renderer = null;
        private DashboardRenderer idle_renderer = null;
        private DashboardRenderer shown_renderer = null;
        private int screen_index = 0;

        private int fb_width;
        private int fb_height;
        private string frame_path;
        private string last_frame_path;
        // The next frame goes whole: at the start, after the device was away and after the logo.
        private bool full_frame = true;
        private bool poweroff_sent = false;
        // Clustering in ImageDiffUtil is O(n^2) in the changed pixels; past this many it costs
        // more than coding the whole frame.
        private int diff_pixels_max = 3000;
        // GetDiffRectangles compares a squared distance: changed pixels up to 8 pixels apart join
        // one rectangle.
        private double diff_distance = 64;
        // 4x4 Bayer thresholds 0..15. Ordered dithering depends only on the pixel's place, so an
        // unchanged pixel gets the same 16-bit value in every frame and a partial update leaves
        // no seam.
        private static readonly int[,] bayer = { { 0, 8, 2, 10 }, { 12, 4, 14, 6 }, { 3, 11, 1, 9 }, { 15, 7, 13, 5 } };

        private string note_text = "";
        private int led_brightness = 100;
        private byte[] last_led_bytes = null;
        // The last frame sent for each setting code, so a value bouncing between a slider and its
        // number box goes out once.
        private Dictionary<frameHeader, byte[]> sent_settings = new Dictionary<frameHeader, byte[]>();
        // Set while a device reply fills the controls, so those values are not sent back.
        private bool from_device = false;

        public DashboardInterface(ushort vid,
                                  ushort pid,
                                  string device_name,
                                  string profile_setting_path,
                                  ref SettingsControl SettingsControl,
                                  ref DashboardCombobox dash_comboBox,
                                  ref DashboardCombobox idle_dash_comboBox,
                                  ref CheckBox idle_enable,
                                  ref RadioButton idle_poweroff,
                                  ref RadioButton idle_usedashboard,
                                  ref Slider screen_brightness_slider,
                                  ref NumericUpDown screen_brightness_value,
                                  ref Slider led_brightness_slider,
                                  ref NumericUpDown led_brightness_value,
                                  ref NumericUpDown screen_brightness_step,
                                  ref NumericUpDown led_brightness_step,
                                  ref Slider encoder_width_slider,
                                  ref NumericUpDown encoder_width_value,
                                  ref CheckBox bitpoint_enable,
                                  ref Slider bitpoint_slider,
                                  ref NumericUpDown bitpoint_value,
                                  ref CheckBox optionbutton_enable,
                                  ref SimHub.Plugins.Styles.SHLinkButton manager_button,
                                  ref SimHub.Plugins.Styles.SHLinkButton editprofile_button,
                                  ref System.Windows.Controls.Image gmae_icon,
                                  ref System.Windows.Controls.Label profile_name,
                                  int dash_id,
                                  int idle_dash_id,
                                  ref System.Windows.Controls.TextBox bin_textBox,
                                  ref System.Windows.Controls.Button select_button,
                                  ref SimHub.Plugins.Styles.SHButtonPrimary update_button,
                                  ref CheckBox dithering_enable,
                                  ref System.Windows.Controls.ProgressBar updata_bar,
                                  ref System.Windows.Controls.Label updata_info,
                                  ref System.Windows.Controls.Label version_info,
                                  ref CheckBox cyc_favorites,
                                  ref ComboBox fps_comboBox,
                                  bool is_xf1p,
                                  ref TextBlock note_label)
        {
            usbVID = vid;
            usbPID = pid;
            this.is_xf1p = is_xf1p;
            this.device_title = is_xf1p ? "XF1-Pro" : "DDU800";

            // The screen sizes of the two devices; ImageDiffUtil is sized for the XF1-Pro's.
            if (is_xf1p)
            {
                fb_width = 480;
                fb_height = 272;
            }
            else
            {
                fb_width = 800;
                fb_height = 480;
            }

            // Each device keeps its last sent frame in its own folder, so ImageDiffUtil can
            // compare the next frame with it.
            string frame_folder = PluginManager.GetInstance().GetCommonStoragePath("Taltavio." + device_name + "_frames");
            Directory.CreateDirectory(frame_folder);
            frame_path = Path.Combine(frame_folder, "frame.png");
            last_frame_path = Path.Combine(frame_folder, "last_frame.png");

            this.SettingsControl = SettingsControl;
            this.note_label = note_label;
            this.fps_comboBox = fps_comboBox;
            this.dithering_enable = dithering_enable;
            this.cyc_favorites = cyc_favorites;
            this.idle_enable = idle_enable;
            this.idle_poweroff = idle_poweroff;
            this.idle_usedashboard = idle_usedashboard;

            // The saved list indexes pick the dashboards; the handlers are run once by hand so the
            // renderers follow the selection even when it did not change.
            this.dash_comboBox = dash_comboBox;
            this.dash_comboBox.SelectedIndex = dash_id;
            this.dash_comboBox.SelectionChanged += Dash_SelectionChanged;
            Dash_SelectionChanged(null, null);
            this.idle_dash_comboBox = idle_dash_comboBox;
            this.idle_dash_comboBox.SelectedIndex = idle_dash_id;
            this.idle_dash_comboBox.SelectionChanged += IdleDash_SelectionChanged;
            IdleDash_SelectionChanged(null, null);

            // The XAML gives these controls no range. Brightness is a percentage, and a step of
            // 0 would leave the brightness actions doing nothing.
            this.screen_brightness_slider = screen_brightness_slider;
            this.screen_brightness_value = screen_brightness_value;
            this.led_brightness_slider = led_brightness_slider;
            this.led_brightness_value = led_brightness_value;
            this.screen_brightness_step = screen_brightness_step;
            this.led_brightness_step = led_brightness_step;
            this.screen_brightness_slider.Minimum = 0;
            this.screen_brightness_slider.Maximum = 100;
            this.screen_brightness_value.Minimum = 0;
            this.screen_brightness_value.Maximum = 100;
            this.led_brightness_slider.Minimum = 0;
            this.led_brightness_slider.Maximum = 100;
            this.led_brightness_value.Minimum = 0;
            this.led_brightness_value.Maximum = 100;
            this.screen_brightness_step.Minimum = 1;
            this.screen_brightness_step.Maximum = 100;
            this.led_brightness_step.Minimum = 1;
            this.led_brightness_step.Maximum = 100;
            // LED brightness is not among the plug-in's saved settings, so it starts full.
            this.led_brightness_slider.Value = led_brightness;
            this.screen_brightness_value.Value = this.screen_brightness_slider.Value;
            this.led_brightness_value.Value = this.led_brightness_slider.Value;
            this.screen_brightness_slider.ValueChanged += ScreenBrightnessSlider_ValueChanged;
            this.screen_brightness_value.ValueChanged += ScreenBrightnessValue_ValueChanged;
            this.led_brightness_slider.ValueChanged += LedBrightnessSlider_ValueChanged;
            this.led_brightness_value.ValueChanged += LedBrightnessValue_ValueChanged;

            // The DDU800 has no encoder, bite-point or option controls; nulls come in their place.
            this.encoder_width_slider = encoder_width_slider;
            this.encoder_width_value = encoder_width_value;
            this.bitpoint_enable = bitpoint_enable;
            this.bitpoint_slider = bitpoint_slider;
            this.bitpoint_value = bitpoint_value;
            this.optionbutton_enable = optionbutton_enable;
            if (is_xf1p)
            {
                // Encoder pulse width: how long, in ms, one encoder detent is held as a button
                // press, 1..100 ms.
                this.encoder_width_slider.Minimum = 1;
                this.encoder_width_slider.Maximum = 100;
                this.encoder_width_value.Minimum = 1;
                this.encoder_width_value.Maximum = 100;
                // Bite point: the share of the clutch paddle travel, 0..100 %.
                this.bitpoint_slider.Minimum = 0;
                this.bitpoint_slider.Maximum = 100;
                this.bitpoint_value.Minimum = 0;
                this.bitpoint_value.Maximum = 100;
                this.encoder_width_value.Value = this.encoder_width_slider.Value;
                this.bitpoint_value.Value = this.bitpoint_slider.Value;
                this.encoder_width_slider.ValueChanged += EncoderWidthSlider_ValueChanged;
                this.encoder_width_value.ValueChanged += EncoderWidthValue_ValueChanged;
                this.bitpoint_slider.ValueChanged += BitpointSlider_ValueChanged;
                this.bitpoint_value.ValueChanged += BitpointValue_ValueChanged;
                this.bitpoint_enable.Checked += Bitpoint_Checked;
                this.bitpoint_enable.Unchecked += Bitpoint_Checked;
                this.optionbutton_enable.Checked += Optionbutton_Checked;
                this.optionbutton_enable.Unchecked += Optionbutton_Checked;
            }

            this.select_button = select_button;
            this.select_button.Click += Select_Click;
            this.update_button = update_button;
            this.update_button.Click += Update_Click;
            this.updata_info = updata_info;
            this.bin_textBox = bin_textBox;
            this.updata_bar = updata_bar;
            this.version_info = version_info;

            this.manager_button = manager_button;
            this.manager_button.Click += ProfilesManager_Click;
            this.editprofile_button = editprofile_button;
            this.editprofile_button.Click += EditProfile_Click;
            this.gmae_icon = gmae_icon;
            this.profile_name = profile_name;
            this.ledsDriver = new RGBLedsDriver(profile_setting_path, true, null, true);
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);
            this.profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
            this.gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;

            // The context must exist before the threads start, since UsbCheck opens devices
            // through it.
            libusbWindows.libusb_init(ref context);

            dataReadingThread = new Thread(readDataThread);
            dataReadingThread.Start();

            dashThread = new Thread(DashUpdate);
            dashThread.Start();

            ledThread = new Thread(Update);
            ledThread.Start();

            uiUpdateThread = new Thread(uiUpdate);
            uiUpdateThread.Start();
        }

        private void Dash_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new renderer starts the chosen dashboard on its first screen.
            if (dash_comboBox.SelectedDashboard == null)
            {
                renderer = null;
            }
            else
            {
                renderer = new DashboardRenderer(dash_comboBox.SelectedDashboard);
            }
            screen_index = 0;
        }

        private void IdleDash_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (idle_dash_comboBox.SelectedDashboard == null)
            {
                idle_renderer = null;
            }
            else
            {
                idle_renderer = new DashboardRenderer(idle_dash_comboBox.SelectedDashboard);
            }
        }

        // Each slider and its number box keep the same value: the slider rounds to whole
        // numbers and the box writes back into the slider, which sends the change.
        private void ScreenBrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            screen_brightness_value.Value = Math.Round(screen_brightness_slider.Value);
            SendSetting(SettingBytes());
        }

        private void ScreenBrightnessValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // An emptied box leaves the slider where it is.
            screen_brightness_slider.Value = screen_brightness_value.Value ?? screen_brightness_slider.Value;
        }

        private void LedBrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            led_brightness_value.Value = Math.Round(led_brightness_slider.Value);
            // Kept in a field for the LED thread, which scales the colours by it.
            led_brightness = (int)Math.Round(led_brightness_slider.Value);
            SendSetting(SettingBytes());
        }

        private void LedBrightnessValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            led_brightness_slider.Value = led_brightness_value.Value ?? led_brightness_slider.Value;
        }

        private void EncoderWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            encoder_width_value.Value = Math.Round(encoder_width_slider.Value);
            SendSetting(EncoderWidthBytes());
        }

        private void EncoderWidthValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            encoder_width_slider.Value = encoder_width_value.Value ?? encoder_width_slider.Value;
        }

        private void BitpointSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            bitpoint_value.Value = Math.Round(bitpoint_slider.Value);
            SendSetting(ClutchPaddleBytes());
        }

        private void BitpointValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            bitpoint_slider.Value = bitpoint_value.Value ?? bitpoint_slider.Value;
        }

        private void Bitpoint_Checked(object sender, RoutedEventArgs e)
        {
            SendSetting(ClutchPaddleBytes());
        }

        private void Optionbutton_Checked(object sender, RoutedEventArgs e)
        {
            SendSetting(OptionPaddleBytes());
        }

        private byte[] SettingBytes()
        {
            return new byte[] { (byte)frameHeader.setting, (byte)Math.Round(screen_brightness_slider.Value), (byte)Math.Round(led_brightness_slider.Value) };
        }

        private byte[] EncoderWidthBytes()
        {
            return new byte[] { (byte)frameHeader.encoderwidth, (byte)Math.Round(encoder_width_slider.Value) };
        }

        private byte[] ClutchPaddleBytes()
        {
            return new byte[] { (byte)frameHeader.clutchpaddle, (byte)(bitpoint_enable.IsChecked == true ? 1 : 0), (byte)Math.Round(bitpoint_slider.Value) };
        }

        private byte[] OptionPaddleBytes()
        {
            return new byte[] { (byte)frameHeader.optionpaddle, (byte)(optionbutton_enable.IsChecked == true ? 1 : 0) };
        }

        /// <summary>
        /// Sends a setting frame unless it repeats the last one sent for its code or comes from a
        /// device reply. Only a frame the device took counts as sent, so UsbCheck can send it
        /// again on connecting.
        /// </summary>
        private void SendSetting(byte[] bytes)
        {
            frameHeader code = (frameHeader)bytes[0];
            if (from_device || (sent_settings.ContainsKey(code) && sent_settings[code].SequenceEqual(bytes)))
            {
                return;
            }
            if (write(bytes) == Result.Success)
            {
                sent_settings[code] = bytes;
            }
        }

        /// <summary>
        /// Fills the controls from a device reply to getsetting (UI thread). The frame the
        /// controls now give is marked as sent, since the device already has it.
        /// </summary>
        private void SetFromDevice(byte[] bytes)
        {
            frameHeader code = (frameHeader)bytes[0];
            from_device = true;
            if (code == frameHeader.setting)
            {
                screen_brightness_slider.Value = bytes[1];
                led_brightness_slider.Value = bytes[2];
                sent_settings[code] = SettingBytes();
            }
            else if (is_xf1p && code == frameHeader.encoderwidth)
            {
                encoder_width_slider.Value = bytes[1];
                sent_settings[code] = EncoderWidthBytes();
            }
            else if (is_xf1p && code == frameHeader.clutchpaddle)
            {
                bitpoint_enable.IsChecked = bytes[1] == 1;
                bitpoint_slider.Value = bytes[2];
                sent_settings[code] = ClutchPaddleBytes();
            }
            else if (is_xf1p && code == frameHeader.optionpaddle)
            {
                optionbutton_enable.IsChecked = bytes[1] == 1;
                sent_settings[code] = OptionPaddleBytes();
            }
            from_device = false;
        }

        private void ProfilesManager_Click(object sender, RoutedEventArgs e)
        {
            // A new manager is built on each click so that it reflects the driver's current
            // settings.
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);
            this.profilesManager.ShowDialog(this.SettingsControl, new Action(this.ProfilesManager_Close));
            this.profilesManager.RefreshList();
        }

        void ProfilesManager_Close()
        {
            // Shows the chosen profile at once rather than on the next uiUpdate pass.
            profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
            gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;
        }

        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved after the editor call returns.
            this.ledsDriver.ShowEditorWindow(this.SettingsControl, "TALTAVIO " + device_title.ToUpper() + " LEDS");
            this.ledsDriver.SaveSettings();
        }

        /// <summary>
        /// Stops the loops, shows the power-off logo, saves and disposes the LED driver, unhooks
        /// the controls, closes the device and clears the labels. The loops stop first so no frame
        /// or LED packet follows the logo.
        /// </summary>
        public void End()
        {
            dash_while_flag = false;
            UpdateFlag = false;
            readDataThreadFlag = false;
            update_while_flag = false;
            MyGameData.JoinThread(dashThread);
            MyGameData.JoinThread(ledThread);
            MyGameData.JoinThread(uiUpdateThread);
            MyGameData.JoinThread(dataReadingThread);
            if (fwUpdateThread != null)
            {
                MyGameData.JoinThread(fwUpdateThread);
            }

            write(new byte[] { (byte)frameHeader.show_poweroff_logo });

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

            this.dash_comboBox.SelectionChanged -= Dash_SelectionChanged;
            this.idle_dash_comboBox.SelectionChanged -= IdleDash_SelectionChanged;
            this.screen_brightness_slider.ValueChanged -= ScreenBrightnessSlider_ValueChanged;
            this.screen_brightness_value.ValueChanged -= ScreenBrightnessValue_ValueChanged;
            this.led_brightness_slider.ValueChanged -= LedBrightnessSlider_ValueChanged;
            this.led_brightness_value.ValueChanged -= LedBrightnessValue_ValueChanged;
            if (is_xf1p)
            {
                this.encoder_width_slider.ValueChanged -= EncoderWidthSlider_ValueChanged;
                this.encoder_width_value.ValueChanged -= EncoderWidthValue_ValueChanged;
                this.bitpoint_slider.ValueChanged -= BitpointSlider_ValueChanged;
                this.bitpoint_value.ValueChanged -= BitpointValue_ValueChanged;
                this.bitpoint_enable.Checked -= Bitpoint_Checked;
                this.bitpoint_enable.Unchecked -= Bitpoint_Checked;
                this.optionbutton_enable.Checked -= Optionbutton_Checked;
                this.optionbutton_enable.Unchecked -= Optionbutton_Checked;
            }
            this.select_button.Click -= Select_Click;
            this.update_button.Click -= Update_Click;

            // libusbWindows is released and set to null, so a later UsbCheck returns at once.
            lock (usb_lock)
            {
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    libusbWindows.libusb_close(this.lib_usb_handle);
                    this.lib_usb_handle = IntPtr.Zero;
                    this.lib_usb_dev = IntPtr.Zero;
                }
                libusbWindows.libusb_exit(context);
                libusbWindows.Dispose();
                libusbWindows = null;
            }
            isConnected = false;

            version_info.Content = "";
            updata_bar.Value = 0;
            updata_info.Content = "0/0";
            note_label.Text = "";
            note_label.Visibility = Visibility.Collapsed;
            version = 0;
        }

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

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            string s = bin_textBox.Text;

            // The firmware update path is USB only.
            if (isConnected == false)
            {
                updata_info.Content = "Only update via USB";
                return;
            }

            // An update still running is stopped before a new one starts.
            if (fwUpdateThread != null)
            {
                update_while_flag = false;
                MyGameData.JoinThread(fwUpdateThread);
            }
            updata_status = UPDATA_Status.init;

            // Accepts only a zip that cannot be opened without a password and does open with the
            // firmware password.
            if (!Ionic.Zip.ZipFile.IsZipFile(s) || Ionic.Zip.ZipFile.CheckZipPassword(s, "") || !Ionic.Zip.ZipFile.CheckZipPassword(s, "FIRMWARE_ZIP_PASSWORD"))
            {
                updata_info.Content = "Invalid Firmware";
                bin_textBox.Text = "";
                return;
            }

            swm32_bin_split_page_list = null;
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(s))
            {
                var entries = zip.SelectEntries("name = *.*");

                foreach (var entry in entries)
                {
                    using (var fileContentStream = new MemoryStream())
                    {
                        entry.ExtractWithPassword(fileContentStream, "FIRMWARE_ZIP_PASSWORD");
                        byte[] datas = fileContentStream.ToArray();

                        // As for the XF1 Sport, an entry of at least 200000 bytes is the SWM32
                        // image, split into 256-byte pages.
                        if (datas.Length >= 200000)
                        {
                            swm32_bin_length = datas.Length;
                            int page_length = 256;
                            swm32_bin_split_page_list = MyGameData.splitAry(datas, page_length);

                            // The last page is filled with 0xFF up to 256 bytes.
                            byte[] apend = new byte[page_length - swm32_bin_split_page_list.Last().Length];
                            for (int i = 0; i < apend.Length; i++)
                            {
                                apend[i] = 0xff;
                            }
                            swm32_bin_split_page_list[swm32_bin_split_page_list.Count - 1] = swm32_bin_split_page_list.Last().Concat(apend).ToArray();
                        }
                    }
                }
            }

            // This device has only the SWM32 chip, so an archive without its image is refused.
            if (swm32_bin_split_page_list == null)
            {
                updata_info.Content = "Invalid Firmware";
                bin_textBox.Text = "";
                return;
            }

            swm32s_page_index = 0;
            swm32s_ucode_index = 0;
            swm32s_synced = false;
            updata_status = UPDATA_Status.updata_swm32s_ready;

            fwUpdateThread = new Thread(FwUpdate);
            update_while_flag = true;
            fwUpdateThread.Start();
        }

        /// <summary>
        /// The SWM32 page flow: sync (image length, page count), erase, then for every 256-byte
        /// page write, its 29 ucode chunks and copy. readDataThread moves the state on from the
        /// device's swm_errorHeader replies; commands waiting for a reply are sent again once it
        /// is overdue.
        /// </summary>
        private void FwUpdate()
        {
            while (update_while_flag)
            {
                try
                {
                    double v = (100.0 * swm32s_page_index) / swm32_bin_split_page_list.Count;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        updata_bar.Value = v;
                        updata_info.Content = swm32s_page_index.ToString() + "/" + swm32_bin_split_page_list.Count.ToString();
                    }));

                    if (updata_status == UPDATA_Status.updata_swm32s_ready)
                    {
                        if (swm32s_synced == false)
                        {
                            // swm_fw_sync: image length (32 bits) and page count (16 bits).
                            int pages = swm32_bin_split_page_list.Count;
                            byte[] buf = { (byte)frameHeader.swm_fw_sync,
                                           (byte)(swm32_bin_length & 0xff), (byte)((swm32_bin_length >> 8) & 0xff), (byte)((swm32_bin_length >> 16) & 0xff), (byte)((swm32_bin_length >> 24) & 0xff),
                                           (byte)(pages & 0xff), (byte)((pages >> 8) & 0xff) };
                            write(buf);
                            WaitReply(1000);
                        }
                        else
                        {
                            // The erase is sent again every 10 s until the device answers ok,
                            // leaving it time to erase.
                            write(new byte[] { (byte)frameHeader.swm_fw_erase });
                            WaitReply(10000);
                        }
                    }
                    else if (updata_status == UPDATA_Status.updata_swm32s_write)
                    {
                        // swm_fw_write: page index (16 bits). A page always starts at its first
                        // chunk, also when the device asked for it again.
                        swm32s_ucode_index = 0;
                        byte[] buf = { (byte)frameHeader.swm_fw_write, (byte)(swm32s_page_index & 0xff), (byte)((swm32s_page_index >> 8) & 0xff) };
                        write(buf);
                        WaitReply(1000);
                    }
                    else if (updata_status == UPDATA_Status.updata_swm32s_ucode)
                    {
                        // Each 256-byte page is sent as 9-byte chunks: 28 full chunks plus one of
                        // 4 bytes, which is zero-filled to 9.
                        byte[] bs_page = swm32_bin_split_page_list[swm32s_page_index];
                        swm32_page_content_split_list = MyGameData.splitAry(bs_page, 9);
                        byte[] content = swm32_page_content_split_list[swm32s_ucode_index];
                        int id = content.Length;
                        if (id < 9)
                        {
                            content = content.Concat(new byte[9 - id]).ToArray();
                        }

                        // The line is the length character (byte count plus 0x20, before
                        // filling), the uuencoded chunk, a space and the checksum in decimal,
                        // at least three digits.
                        string checksum = MyGameData.checksum(content).ToString().PadLeft(3, '0');
                        string str = Encoding.ASCII.GetString(MyGameData.uuencode(content));
                        str = (char)(id + 0x20) + str + " " + checksum;
                        // swm_fw_ucode: chunk index within the page (16 bits), then the line.
                        byte[] cmd = { (byte)frameHeader.swm_fw_ucode, (byte)(swm32s_ucode_index & 0xff), (byte)((swm32s_ucode_index >> 8) & 0xff) };
                        write(cmd.Concat(Encoding.ASCII.GetBytes(str)).ToArray());

                        swm32s_ucode_index = swm32s_ucode_index + 1;
                        // After the last chunk of a page, the state switches to copy; the page
                        // index only advances on the copy reply in readDataThread.
                        if (swm32s_ucode_index == swm32_page_content_split_list.Count)
                        {
                            swm32s_ucode_index = 0;
                            updata_status = UPDATA_Status.updata_swm32s_copy;
                            Thread.Sleep(100);
                        }
                    }
                    else if (updata_status == UPDATA_Status.updata_swm32s_copy)
                    {
                        // swm_fw_copy: ASCII "copy " plus the page index zero-padded to five
                        // digits, padded with NULs to 19 characters.
                        string pagestr = ("copy " + swm32s_page_index.ToString().PadLeft(5, '0')).PadRight(19, (char)0x00);
                        byte[] cmd = { (byte)frameHeader.swm_fw_copy };
                        write(cmd.Concat(Encoding.ASCII.GetBytes(pagestr)).ToArray());
                        WaitReply(100);
                    }
                    else if (updata_status == UPDATA_Status.updata_swm32s_finish)
                    {
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            updata_bar.Value = 100;
                            updata_info.Content = "Success";
                        }));
                        updata_status = UPDATA_Status.init;
                        return;
                    }

                    Thread.Sleep(1);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Waits up to ms for the reply that moves the update on, so a command is sent again only
        /// once its reply is overdue.
        /// </summary>
        private void WaitReply(int ms)
        {
            UPDATA_Status status = updata_status;
            bool synced = swm32s_synced;
            for (int i = 0; i < ms / 10; i++)
            {
                if (update_while_flag == false || updata_status != status || swm32s_synced != synced)
                {
                    return;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Moves the SWM32 flow on from a reply [code, swm_errorHeader]. Each reply counts only in
        /// the state that waits for it, so late or repeated replies are ignored. A copy succeeds
        /// with flash_success; other commands answer ok.
        /// </summary>
        private void SwmReply(frameHeader code, swm_errorHeader status)
        {
            if ((updata_status == UPDATA_Status.updata_swm32s_ready) && (code == frameHeader.swm_fw_sync) && (status == swm_errorHeader.ok))
            {
                swm32s_synced = true;
            }
            else if ((updata_status == UPDATA_Status.updata_swm32s_ready) && (code == frameHeader.swm_fw_erase) && (status == swm_errorHeader.ok))
            {
                updata_status = UPDATA_Status.updata_swm32s_write;
            }
            else if ((updata_status == UPDATA_Status.updata_swm32s_write) && (code == frameHeader.swm_fw_write) && (status == swm_errorHeader.ok))
            {
                updata_status = UPDATA_Status.updata_swm32s_ucode;
            }
            else if ((updata_status == UPDATA_Status.updata_swm32s_ucode) && (code == frameHeader.swm_fw_ucode) && (status == swm_errorHeader.crc_error))
            {
                // A chunk arrived damaged: the page is written again.
                updata_status = UPDATA_Status.updata_swm32s_write;
            }
            else if ((updata_status == UPDATA_Status.updata_swm32s_copy) && (code == frameHeader.swm_fw_copy) && (status == swm_errorHeader.flash_success))
            {
                // After a confirmed copy, moves on to the next page; after the last one the
                // update is done.
                swm32s_page_index = swm32s_page_index + 1;
                if (swm32s_page_index == swm32_bin_split_page_list.Count)
                {
                    updata_status = UPDATA_Status.updata_swm32s_finish;
                }
                else
                {
                    updata_status = UPDATA_Status.updata_swm32s_write;
                }
            }
            else if ((updata_status == UPDATA_Status.updata_swm32s_copy) && (code == frameHeader.swm_fw_copy))
            {
                // A CRC or flash error: the page is written again.
                updata_status = UPDATA_Status.updata_swm32s_write;
            }
        }

        /// <summary>
        /// Polled from outside. Opens the device on first sight and probes it with an fw_null
        /// frame. On failure it closes the handle and restarts the whole libusb context so that a
        /// replugged device can be reopened.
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
                    libusbWindows.libusb_claim_interface(this.lib_usb_handle, 0);
                }
            }
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                // The probe is skipped during an update; the last probe result is kept so the
                // connection state holds.
                if (updata_status == UPDATA_Status.init)
                {
                    check_usb_connected_ret = write(new byte[] { (byte)frameHeader.fw_null });
                }
            }

            if (this.lib_usb_handle != IntPtr.Zero && check_usb_connected_ret == Result.Success)
            {
                this.isConnected = true;
            }
            else
            {
                this.isConnected = false;
                lock (usb_lock)
                {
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
            }

            if (this.isConnected != lastConnectStatus)
            {
                if (this.isConnected)
                {
                    SimHub.Logging.Current.Info("  Found Taltavio " + device_title + " USB Device");
                    this.lib_usb_dev = libusbWindows.libusb_get_device(this.lib_usb_handle);
                    DeviceDescriptor descriptor = new DeviceDescriptor();
                    libusbWindows.libusb_get_device_descriptor(this.lib_usb_dev, ref descriptor);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // A bcdDevice of 100 or more is shown as boot mode and leaves version at
                        // 0. Lower values are taken as the application firmware version.
                        if (descriptor.bcdDevice >= 100)
                        {
                            version_info.Content = "Boot";
                        }
                        else
                        {
                            version_info.Content = "v" + descriptor.bcdDevice;
                            version = descriptor.bcdDevice;
                        }

                        // The device gets the brightness the plug-in holds, then is asked for
                        // the settings it keeps itself; its replies fill the controls.
                        sent_settings.Clear();
                        SendSetting(SettingBytes());
                        write(new byte[] { (byte)frameHeader.getsetting });
                    }));
                }
                else
                {
                    SimHub.Logging.Current.Error("  No available Taltavio " + device_title + " USB Device found");
                    // What the device showed or lit is unknown after it was away: the next frame
                    // goes whole and the LEDs are sent again.
                    full_frame = true;
                    poweroff_sent = false;
                    last_led_bytes = null;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        version_info.Content = "";
                        updata_bar.Value = 0;
                        updata_info.Content = "0/0";
                        version = 0;
                    }));
                }
            }
            lastConnectStatus = this.isConnected;
        }

        /// <summary>
        /// Every USB frame is 64 bytes on OUT endpoint 0x05: the frameHeader code and up to 63
        /// payload bytes, zero-filled. A payload longer than that throws.
        /// </summary>
        private Result write(byte[] bytes)
        {
            Result ret = Result.Other;
            byte[] buf = new byte[64];
            Array.Copy(bytes, 0, buf, 0, bytes.Length);
            lock (usb_lock)
            {
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, buf, 64, out int pInt, 1000);
                }
            }
            return ret;
        }

        /// <summary>
        /// Image data goes as one bulk transfer of its own length on OUT endpoint 0x05. The
        /// timeout is longer, since a whole coded frame can take a while at full speed.
        /// </summary>
        private Result write_image(byte[] bytes)
        {
            Result ret = Result.Other;
            lock (usb_lock)
            {
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, bytes, bytes.Length, out int pInt, 3000);
                }
            }
            return ret;
        }

        private void readDataThread()
        {
            while (readDataThreadFlag)
            {
                try
                {
                    // The loop polls every 1 ms while connected and backs off to 1 s otherwise.
                    if (this.isConnected == true)
                    {
                        Thread.Sleep(1);
                    }
                    else
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    byte[] bytes = new byte[64];
                    if (this.lib_usb_handle != IntPtr.Zero)
                    {
                        // Read on IN endpoint 0x84 with a 100 ms timeout, so the loop sees its
                        // flag when End stops it.
                        Result ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x84, bytes, 64, out int pInt, 100);

                        if (ret == Result.Success)
                        {
                            frameHeader code = (frameHeader)bytes[0];
                            if (code == frameHeader.setting || code == frameHeader.encoderwidth || code == frameHeader.clutchpaddle || code == frameHeader.optionpaddle)
                            {
                                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                                {
                                    SetFromDevice(bytes);
                                }));
                            }
                            else if (code >= frameHeader.swm_fw_sync && code <= frameHeader.swm_fw_copy)
                            {
                                SwmReply(code, (swm_errorHeader)bytes[1]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Renders the shown dashboard at the FPS box's rate and sends what changed. With no game
        /// running and the idle box checked, the device shows its power-off logo or the idle
        /// dashboard, as the radio buttons say. note_text tells what keeps the screen still.
        /// </summary>
        private void DashUpdate()
        {
            while (dash_while_flag)
            {
                try
                {
                    int start = Environment.TickCount;
                    int fps = 0;
                    int screen = 0;
                    bool dithering = false;
                    bool idle = false;
                    bool poweroff = false;
                    bool use_idle_dash = false;
                    DashboardRenderer dash = null;
                    DashboardRenderer idle_dash = null;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // The FPS items hold their rate as text: "30", "25", "20", "15", "10".
                        fps = Convert.ToInt32(((ComboBoxItem)fps_comboBox.SelectedItem).Content);
                        dithering = dithering_enable.IsChecked == true;
                        idle = idle_enable.IsChecked == true && MyGameData.GameRunning == false;
                        poweroff = idle_poweroff.IsChecked == true;
                        use_idle_dash = idle_usedashboard.IsChecked == true;
                        // The renderer and its screen are read together, so a screen index never
                        // meets another dashboard.
                        dash = renderer;
                        idle_dash = idle_renderer;
                        screen = screen_index;
                    }));

                    DashboardRenderer shown = null;
                    if (updata_status != UPDATA_Status.init)
                    {
                        note_text = "Firmware update running: the screen is paused until it ends.";
                    }
                    else if (idle && poweroff)
                    {
                        note_text = "";
                        // The logo goes once per idle spell, and the frame after it goes whole.
                        if (poweroff_sent == false && write(new byte[] { (byte)frameHeader.show_poweroff_logo }) == Result.Success)
                        {
                            poweroff_sent = true;
                            full_frame = true;
                        }
                    }
                    else if (idle && use_idle_dash)
                    {
                        poweroff_sent = false;
                        shown = idle_dash;
                        screen = 0;
                        note_text = shown == null ? "No idle dashboard chosen: the screen stays still until one is picked." : "";
                    }
                    else
                    {
                        poweroff_sent = false;
                        shown = dash;
                        note_text = shown == null ? "No dashboard chosen: the screen stays still until one is picked." : "";
                    }
                    shown_renderer = shown;

                    if (this.isConnected == false)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    if (shown != null)
                    {
                        using (Bitmap frame = shown.Render(screen, fb_width, fb_height))
                        {
                            SendFrame(frame, dithering);
                        }
                    }

                    int wait = 1000 / fps - (Environment.TickCount - start);
                    if (wait > 0)
                    {
                        Thread.Sleep(wait);
                    }
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Sends a rendered frame: whole when full_frame is set or the change is too large,
        /// otherwise only the rectangles that differ from the last frame sent, and nothing when
        /// none does. The frame then becomes the last frame.
        /// </summary>
        private void SendFrame(Bitmap frame, bool dithering)
        {
            frame.Save(frame_path, ImageFormat.Png);
            List<Rectangle> rects = null;
            if (full_frame == false)
            {
                // ImageDiffUtil holds both files open until it is disposed, and the last frame is
                // written again below.
                using (ImageDiffUtil diff = new ImageDiffUtil(last_frame_path, frame_path))
                {
                    int count = diff.GetDiffPixels().Count;
                    if (count == 0)
                    {
                        return;
                    }
                    if (count <= diff_pixels_max)
                    {
                        rects = diff.GetDiffRectangles(diff_distance).ToList();
                    }
                }
            }

            int[] argb = ReadPixels(frame);
            if (rects == null)
            {
                SendRect(argb, new Rectangle(0, 0, fb_width, fb_height), dithering, frameHeader.img_end_full_frame);
            }
            else
            {
                foreach (Rectangle rect in rects)
                {
                    SendRect(argb, rect, dithering, frameHeader.img_end);
                }
            }
            File.Copy(frame_path, last_frame_path, true);
            full_frame = false;
        }

        private int[] ReadPixels(Bitmap frame)
        {
            // 32bpp rows have no padding, so the frame copies straight into one ARGB value per
            // pixel.
            int[] argb = new int[fb_width * fb_height];
            BitmapData data = frame.LockBits(new Rectangle(0, 0, fb_width, fb_height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(data.Scan0, argb, 0, argb.Length);
            frame.UnlockBits(data);
            return argb;
        }

        /// <summary>
        /// Codes one rectangle with ENCODER at 16 bits and sends it as img_start [1, x, y, width,
        /// height (16 bits each), coded length (32 bits), coded bytes], then the end frame.
        /// </summary>
        private void SendRect(int[] argb, Rectangle rect, bool dithering, frameHeader end)
        {
            int count = rect.Width * rect.Height;
            byte[] pixels = ToRgb565(argb, rect, dithering);
            // Room for ENCODER's 10-byte header and its worst case of 3 bytes a pixel.
            byte[] coded = new byte[count * 3 + 16];
            Encoder.ENCODER encoder = new Encoder.ENCODER((ushort)rect.Width, (ushort)rect.Height, 16, ref coded, coded.Length);
            encoder.encode(ref pixels, count);
            int length = encoder.get_output_size();

            byte[] buf = new byte[13 + length];
            buf[0] = (byte)frameHeader.img_start;
            buf[1] = (byte)(rect.X & 0xff);
            buf[2] = (byte)((rect.X >> 8) & 0xff);
            buf[3] = (byte)(rect.Y & 0xff);
            buf[4] = (byte)((rect.Y >> 8) & 0xff);
            buf[5] = (byte)(rect.Width & 0xff);
            buf[6] = (byte)((rect.Width >> 8) & 0xff);
            buf[7] = (byte)(rect.Height & 0xff);
            buf[8] = (byte)((rect.Height >> 8) & 0xff);
            buf[9] = (byte)(length & 0xff);
            buf[10] = (byte)((length >> 8) & 0xff);
            buf[11] = (byte)((length >> 16) & 0xff);
            buf[12] = (byte)((length >> 24) & 0xff);
            Array.Copy(coded, 0, buf, 13, length);
            write_image(buf);
            write(new byte[] { (byte)end });
        }

        /// <summary>
        /// Reduces a rectangle of the frame to RGB565, two little-endian bytes a pixel.
        /// </summary>
        private byte[] ToRgb565(int[] argb, Rectangle rect, bool dithering)
        {
            byte[] pixels = new byte[rect.Width * rect.Height * 2];
            int i = 0;
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    int c = argb[y * fb_width + x];
                    int r = (c >> 16) & 0xff;
                    int g = (c >> 8) & 0xff;
                    int b = c & 0xff;
                    if (dithering)
                    {
                        // Adds up to one step of the reduced channel (8 for 5 bits, 4 for 6
                        // bits) in sixteenths, by the pixel's Bayer threshold.
                        int t = bayer[y & 3, x & 3];
                        r = Math.Min(255, r + t / 2);
                        g = Math.Min(255, g + t / 4);
                        b = Math.Min(255, b + t / 2);
                    }
                    int p = ((r >> 3) << 11) | ((g >> 2) << 5) | (b >> 3);
                    pixels[i++] = (byte)(p & 0xff);
                    pixels[i++] = (byte)((p >> 8) & 0xff);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Flattens the colours to R,G,B triples scaled by the LED brightness (0..100): n colours
        /// give 3n bytes.
        /// </summary>
        private byte[] color2ByteArray(Color[] colors, int brightness)
        {
            int length = colors.Length;
            byte[] data = new byte[length * 3];
            int j = 0;
            for (int i = 0; i < length; i++)
            {
                data[j++] = (byte)(colors[i].R * brightness / 100);
                data[j++] = (byte)(colors[i].G * brightness / 100);
                data[j++] = (byte)(colors[i].B * brightness / 100);
            }
            return data;
        }

        /// <summary>
        /// Sends the LED colours whenever they change, in led frames of up to 20 LEDs.
        /// </summary>
        private void Update()
        {
            while (UpdateFlag)
            {
                try
                {
                    // LEDs pause while a firmware update runs, as the screen does.
                    if (this.isConnected == false || updata_status != UPDATA_Status.init)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    byte[] data = color2ByteArray(ledsDriver.GetResult(), led_brightness);
                    if (last_led_bytes == null || last_led_bytes.SequenceEqual(data) == false)
                    {
                        // 60 bytes hold 20 LEDs; each frame gives its first LED and its count.
                        List<byte[]> parts = MyGameData.splitAry(data, 60);
                        for (int i = 0; i < parts.Count; i++)
                        {
                            byte[] head = { (byte)frameHeader.led, (byte)(i * 20), (byte)(parts[i].Length / 3) };
                            write(head.Concat(parts[i]).ToArray());
                        }
                        last_led_bytes = data;
                    }
                    Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        string last_game_code = null;
        string last_profile_name = null;
        private void uiUpdate()
        {
            while (UpdateFlag)
            {
                try
                {
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // Labels and icons are refreshed only when the profile name or game code
                        // changes, so the UI is not rebuilt every 200 ms.
                        if (last_profile_name != ledsDriver.Settings.CurrentProfile.Name)
                        {
                            profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
                        }
                        last_profile_name = ledsDriver.Settings.CurrentProfile.Name;
                        if (last_game_code != ledsDriver.Settings.CurrentProfile.GameCode)
                        {
                            gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;
                        }
                        last_game_code = ledsDriver.Settings.CurrentProfile.GameCode;

                        // The note shows only while something keeps the screen still.
                        note_label.Text = note_text;
                        note_label.Visibility = note_text == "" ? Visibility.Collapsed : Visibility.Visible;
                    }));
                    Thread.Sleep(200);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// The host keeps the favourite dashboards by name in its dashboard settings file; with no
        /// file there are none.
        /// </summary>
        private List<string> ReadFavorites()
        {
            if (File.Exists(MyGameData.dash_setting_path) == false)
            {
                return new List<string>();
            }
            JObject dash_setting = JObject.Parse(File.ReadAllText(MyGameData.dash_setting_path));
            return dash_setting["Favorites"].ToObject<List<string>>();
        }

        /// <summary>
        /// Steps the dash combo box through its list, or through the favourites only when the
        /// cycle-favourites box is checked, wrapping at either end.
        /// </summary>
        private void StepDash(int step)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                List<GraphicalDashItem> dashboards = (List<GraphicalDashItem>)dash_comboBox.ItemsSource;
                if (cyc_favorites.IsChecked == true)
                {
                    List<string> favorites = ReadFavorites();
                    dashboards = dashboards.Where(d => favorites.Contains(d.Name)).ToList();
                }
                if (dashboards.Count == 0)
                {
                    return;
                }

                // A dashboard outside the list steps to its first (next) or last (previous) one.
                int index = dashboards.IndexOf(dash_comboBox.SelectedDashboard);
                if (index < 0)
                {
                    index = step > 0 ? 0 : dashboards.Count - 1;
                }
                else
                {
                    index = (index + step + dashboards.Count) % dashboards.Count;
                }
                dash_comboBox.SelectedDashboard = dashboards[index];
            }));
        }

        private void StepScreen(int step)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // With no dashboard chosen there is no screen to change.
                if (renderer != null)
                {
                    screen_index = (screen_index + step + renderer.ScreenCount) % renderer.ScreenCount;
                }
            }));
        }

        private void PressButton(string button)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (shown_renderer != null)
                {
                    shown_renderer.PressButton(button);
                }
                SettingsControl.Plugin.TriggerEvent("DashAction");
            }));
        }

        /// <summary>
        /// Moves a brightness slider by its step box within the slider's 0..100; the slider's
        /// handler keeps its number box equal and sends the change.
        /// </summary>
        private void StepBrightness(Slider slider, NumericUpDown step, int direction)
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                slider.Value = Math.Min(slider.Maximum, Math.Max(slider.Minimum, slider.Value + direction * (double)step.Value));
            }));
        }

        public void NextDashAction()
        {
            StepDash(1);
        }

        public void PreviousDashAction()
        {
            StepDash(-1);
        }

        public void NextScreenAction()
        {
            StepScreen(1);
        }

        public void PreviousScreenAction()
        {
            StepScreen(-1);
        }

        public void FirstScreenAction()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                screen_index = 0;
            }));
        }

        public void AAction()
        {
            PressButton("A");
        }

        public void BAction()
        {
            PressButton("B");
        }

        public void CAction()
        {
            PressButton("C");
        }

        public void DAction()
        {
            PressButton("D");
        }

        public void BrighnessUpAction()
        {
            StepBrightness(screen_brightness_slider, screen_brightness_step, 1);
        }

        public void BrighnessDownAction()
        {
            StepBrightness(screen_brightness_slider, screen_brightness_step, -1);
        }

        public void LedUpAction()
        {
            StepBrightness(led_brightness_slider, led_brightness_step, 1);
        }

        public void LedDownAction()
        {
            StepBrightness(led_brightness_slider, led_brightness_step, -1);
        }

        // The bite-point and option actions are the XF1-Pro's; on the DDU800 they do nothing.
        public void ClutchModeAction()
        {
            if (is_xf1p)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    bitpoint_enable.IsChecked = bitpoint_enable.IsChecked != true;
                }));
            }
        }

        public void BitepointUpAction()
        {
            if (is_xf1p)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    bitpoint_slider.Value = Math.Min(bitpoint_slider.Maximum, bitpoint_slider.Value + 1);
                }));
            }
        }

        public void BitepointDownAction()
        {
            if (is_xf1p)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    bitpoint_slider.Value = Math.Max(bitpoint_slider.Minimum, bitpoint_slider.Value - 1);
                }));
            }
        }

        public void OptionModeAction()
        {
            if (is_xf1p)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    optionbutton_enable.IsChecked = optionbutton_enable.IsChecked != true;
                }));
            }
        }
    }
}
