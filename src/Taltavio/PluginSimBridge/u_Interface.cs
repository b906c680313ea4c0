using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using SimHub.LibUsbNative.Interop;
using SimHub.LibUsbNative.Interop.Windows;
using SimHub.Plugins.ProfilesCommon;
using SimHub.Plugins.DataPlugins.RGBDriver;
using SimHub.Plugins.DataPlugins.RGBDriver.Settings;
using Color = System.Drawing.Color;

namespace Taltavio.PluginSimBridge
{
    /// <summary>
    /// The XF1-USB: the USB-only Sport. It gets the same telemetry frames as USBInterface sends,
    /// one set of rpm LEDs, an LED brightness setting and firmware updates through its boot loader.
    /// </summary>
    public class u_Interface
    {
        private ushort usbVID;
        private ushort usbPID;
        // The boot loader's product, which TaltavioPlugin.UsbCheck also looks for.
        private ushort usbBootPID = 0x5018;

        public bool isConnected;
        public bool bootload_mode;
        private bool lastConnectStatus;
        private Thread dataReadingThread;
        private Thread fwUpdateThread;
        private Thread uiUpdateThread;
        private Thread updateThread;
        private bool update_while_flag;

        private IntPtr lib_usb_handle;
        private IntPtr lib_usb_dev;

        private uint sent_tick = 0;

        public int version = 0;

        private System.Windows.Controls.Button select_button;
        private SimHub.Plugins.Styles.SHButtonPrimary update_button;
        private System.Windows.Controls.TextBox bin_textBox;
        private System.Windows.Controls.Label updata_info;
        private System.Windows.Controls.ProgressBar updata_bar;
        private System.Windows.Controls.Label version_info;
        private SettingsControl SettingsControl;
        private System.Windows.Controls.Image gmae_icon;
        private System.Windows.Controls.Label profile_name;
        private SimHub.Plugins.Styles.SHLinkButton manager_button;
        private SimHub.Plugins.Styles.SHLinkButton editprofile_button;
        private RGBLedsDriver ledsDriver = null;
        private ProfilesManager<Profile, LedsSettings> profilesManager = null;

        private Slider led_brightness_slider;
        private NumericUpDown led_brightness_value;
        private NumericUpDown led_brightness_step;
        // Written on the UI thread by the slider handler and sent by Update.
        private int led_brightness;
        private bool led_brightness_changed;

        // The firmware image is cut into 1024-byte pages, each sent as 32 fw_write frames of 32
        // bytes and then flashed with one fw_flashing frame.
        private const int fw_page_length = 1024;
        private const int fw_frame_length = 32;
        private byte[] fw_image;
        private List<byte[]> fw_page_list;
        private int fw_page_index;
        // The update's step is the code last sent; fw_null means no update is running.
        private frameHeader fw_step = frameHeader.fw_null;

        public u_Interface(ushort vid,
                           ushort pid,
                           string profile_setting_path,
                           ref SettingsControl SettingsControl,
                           ref SimHub.Plugins.Styles.SHLinkButton manager_button,
                           ref SimHub.Plugins.Styles.SHLinkButton editprofile_button,
                           ref System.Windows.Controls.Image gmae_icon,
                           ref System.Windows.Controls.Label profile_name,
                           ref Slider led_brightness_slider,
                           ref NumericUpDown led_brightness_value,
                           ref NumericUpDown led_brightness_step,
                           ref System.Windows.Controls.TextBox bin_textBox,
                           ref System.Windows.Controls.Button select_button,
                           ref SimHub.Plugins.Styles.SHButtonPrimary update_button,
                           ref System.Windows.Controls.ProgressBar updata_bar,
                           ref System.Windows.Controls.Label updata_info,
                           ref System.Windows.Controls.Label version_info)
        {
            usbVID = vid;
            usbPID = pid;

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

            this.ledsDriver = new RGBLedsDriver(profile_setting_path, true, null, true);
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);
            this.profile_name.Content = ledsDriver.Settings.CurrentProfile.Name;
            this.gmae_icon.Source = ledsDriver.Settings.CurrentProfile.GameIcon;

            this.led_brightness_slider = led_brightness_slider;
            this.led_brightness_value = led_brightness_value;
            this.led_brightness_step = led_brightness_step;
            // The XAML gives the slider no range, so it gets 0..100 in whole steps here, and the
            // number box gets the same bounds.
            this.led_brightness_slider.Minimum = 0;
            this.led_brightness_slider.Maximum = 100;
            this.led_brightness_slider.IsSnapToTickEnabled = true;
            this.led_brightness_slider.TickFrequency = 1;
            this.led_brightness_value.Minimum = this.led_brightness_slider.Minimum;
            this.led_brightness_value.Maximum = this.led_brightness_slider.Maximum;
            // The settings keep no brightness, so the LEDs start at full brightness.
            this.led_brightness_slider.Value = this.led_brightness_slider.Maximum;
            this.led_brightness_value.Value = this.led_brightness_slider.Value;
            this.led_brightness = (int)this.led_brightness_slider.Value;
            this.led_brightness_slider.ValueChanged += led_brightness_slider_ValueChanged;
            this.led_brightness_value.ValueChanged += led_brightness_value_ValueChanged;

            // The context must exist before the threads start, since UsbCheck opens devices
            // through it.
            libusbWindows.libusb_init(ref context);

            dataReadingThread = new Thread(readDataThread);
            dataReadingThread.Start();

            uiUpdateThread = new Thread(uiUpdate);
            uiUpdateThread.Start();

            updateThread = new Thread(Update);
            updateThread.Start();
        }

        private void ProfilesManager_Click(object sender, RoutedEventArgs e)
        {
            // A new manager is built on each click so that it reflects the driver's current
            // settings.
            this.profilesManager = new ProfilesManager<Profile, LedsSettings>(this.ledsDriver.Settings);
            this.profilesManager.ShowDialog(this.SettingsControl, null);
            this.profilesManager.RefreshList();
        }

        private void EditProfile_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved after the editor call returns.
            this.ledsDriver.ShowEditorWindow(this.SettingsControl, "TALTAVIO RPM LEDS");
            this.ledsDriver.SaveSettings();
        }

        private void led_brightness_slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Each control sets the other; an equal value raises no event, so this stops after
            // one round.
            led_brightness_value.Value = e.NewValue;
            led_brightness = (int)e.NewValue;
            led_brightness_changed = true;
        }

        private void led_brightness_value_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double?> e)
        {
            // An emptied box takes the slider's value back, so the two stay equal.
            if (e.NewValue == null)
            {
                led_brightness_value.Value = led_brightness_slider.Value;
            }
            else
            {
                led_brightness_slider.Value = e.NewValue.Value;
            }
        }

        /// <summary>
        /// SimHub action: raises the brightness by the step box's value, up to the slider's
        /// maximum. The slider's handler passes the new value on to the box and the device.
        /// </summary>
        public void LedUpAction()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                led_brightness_slider.Value = Math.Min(led_brightness_slider.Value + (double)led_brightness_step.Value, led_brightness_slider.Maximum);
            }));
        }

        /// <summary>
        /// SimHub action: lowers the brightness by the step box's value, down to the slider's
        /// minimum.
        /// </summary>
        public void LedDownAction()
        {
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                led_brightness_slider.Value = Math.Max(led_brightness_slider.Value - (double)led_brightness_step.Value, led_brightness_slider.Minimum);
            }));
        }

        /// <summary>
        /// Saves the LED settings and unhooks the controls, stops and joins the threads, then
        /// closes the device and clears the labels.
        /// </summary>
        public void End()
        {
            if (this.ledsDriver != null)
            {
                this.ledsDriver.SaveSettings();
                this.editprofile_button.Click -= EditProfile_Click;
            }
            if (this.profilesManager != null)
            {
                this.manager_button.Click -= ProfilesManager_Click;
                this.profilesManager = null;
            }
            this.select_button.Click -= Select_Click;
            this.update_button.Click -= Update_Click;
            this.led_brightness_slider.ValueChanged -= led_brightness_slider_ValueChanged;
            this.led_brightness_value.ValueChanged -= led_brightness_value_ValueChanged;

            this.UpdateFlag = false;
            readDataThreadFlag = false;
            update_while_flag = false;

            MyGameData.JoinThread(updateThread);
            MyGameData.JoinThread(uiUpdateThread);
            MyGameData.JoinThread(dataReadingThread);
            if (fwUpdateThread != null)
            {
                MyGameData.JoinThread(fwUpdateThread);
            }

            // Disposed only now, since Update reads the driver until it has stopped.
            if (this.ledsDriver != null)
            {
                this.ledsDriver.Dispose();
                this.ledsDriver = null;
            }

            if (this.lib_usb_handle != IntPtr.Zero)
            {
                libusbWindows.libusb_close(this.lib_usb_handle);
                this.lib_usb_handle = IntPtr.Zero;
                this.lib_usb_dev = IntPtr.Zero;
            }
            // libusbWindows is released and set to null, so a later UsbCheck returns at once.
            libusbWindows.libusb_exit(context);
            libusbWindows.Dispose();
            libusbWindows = null;
            this.isConnected = false;
            this.bootload_mode = false;

            version_info.Content = "";
            updata_bar.Value = 0;
            updata_info.Content = "0/0";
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

            // The boot loader counts as connected too, so an update can be run again from it.
            if (isConnected == false)
            {
                updata_info.Content = "Not connected";
                return;
            }

            // Accepts only a zip that cannot be opened without a password and does open with the
            // firmware password.
            if (!Ionic.Zip.ZipFile.IsZipFile(s) || Ionic.Zip.ZipFile.CheckZipPassword(s, "") || !Ionic.Zip.ZipFile.CheckZipPassword(s, "FIRMWARE_ZIP_PASSWORD"))
            {
                updata_info.Content = "Invalid Firmware";
                bin_textBox.Text = "";
                return;
            }

            // An update still running is stopped first, so only one thread writes an image.
            if (fwUpdateThread != null)
            {
                update_while_flag = false;
                MyGameData.JoinThread(fwUpdateThread);
            }

            // The archive holds the one image of the XF1-USB.
            using (Ionic.Zip.ZipFile zip = Ionic.Zip.ZipFile.Read(s))
            {
                var entry = zip.SelectEntries("name = *.*").First();
                using (var fileContentStream = new MemoryStream())
                {
                    entry.ExtractWithPassword(fileContentStream, "FIRMWARE_ZIP_PASSWORD");
                    fw_image = fileContentStream.ToArray();
                }
            }

            // The last page is filled with 0xFF up to 1024 bytes, the value of erased flash.
            // Example: 5000 bytes give 5 pages, the last holding 904 bytes plus 120 bytes of fill.
            int fill = (fw_page_length - fw_image.Length % fw_page_length) % fw_page_length;
            fw_image = fw_image.Concat(Enumerable.Repeat((byte)0xff, fill)).ToArray();
            fw_page_list = MyGameData.splitAry(fw_image, fw_page_length);
            fw_page_index = 0;

            // Telemetry stops from here on; FwUpdate first asks the application to restart into
            // the boot loader.
            fw_step = frameHeader.fw_wait_in_bootload;

            fwUpdateThread = new Thread(FwUpdate);
            update_while_flag = true;
            fwUpdateThread.Start();
        }

        /// <summary>
        /// Frames sent, after the 0x14 prefix byte (lengths and offsets little-endian):
        ///   fw_wait_in_bootload: [20]
        ///   fw_start:            [5][image length, 4 bytes][checksum of the image]
        ///   fw_write:            [6][offset in the image, 4 bytes][data length, 1 byte][data]
        ///   fw_flashing:         [7][page offset, 4 bytes][page length, 2 bytes][checksum of the page]
        ///   fw_end_restart:      [8][image length, 4 bytes][checksum of the image]
        /// Checksums are MyGameData.checksum, the low byte of the sum.
        /// </summary>
        private void FwUpdate()
        {
            while (update_while_flag)
            {
                try
                {
                    double v = (100.0 * fw_page_index) / fw_page_list.Count;
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        updata_bar.Value = v;
                        updata_info.Content = fw_page_index.ToString() + "/" + fw_page_list.Count.ToString();
                    }));

                    if (fw_step == frameHeader.fw_wait_in_bootload)
                    {
                        if (this.isConnected && this.bootload_mode)
                        {
                            fw_step = frameHeader.fw_start;
                        }
                        else if (this.isConnected)
                        {
                            // Sent again every second until UsbCheck has seen the application go;
                            // while the device is away nothing is sent.
                            byte[] buf = { (byte)frameHeader.fw_wait_in_bootload };
                            write(buf);
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    else if (fw_step == frameHeader.fw_start)
                    {
                        byte[] cmd = { (byte)frameHeader.fw_start };
                        byte[] buf = cmd.Concat(int2ByteArray(fw_image.Length)).Concat(new byte[] { (byte)MyGameData.checksum(fw_image) }).ToArray();
                        write(buf);

                        // Sent again every 10 s until flash_start arrives, leaving the boot loader
                        // time to erase.
                        WaitReply(frameHeader.fw_start, 10000);
                    }
                    else if (fw_step == frameHeader.fw_write)
                    {
                        // The whole page goes out; only fw_flashing is answered.
                        int offset = fw_page_index * fw_page_length;
                        foreach (byte[] content in MyGameData.splitAry(fw_page_list[fw_page_index], fw_frame_length))
                        {
                            byte[] cmd = { (byte)frameHeader.fw_write };
                            byte[] buf = cmd.Concat(int2ByteArray(offset)).Concat(new byte[] { (byte)content.Length }).Concat(content).ToArray();
                            write(buf);
                            offset = offset + content.Length;
                        }
                        // Set before fw_flashing is sent, so the read thread takes its reply.
                        fw_step = frameHeader.fw_flashing;
                    }
                    else if (fw_step == frameHeader.fw_flashing)
                    {
                        byte[] page = fw_page_list[fw_page_index];
                        byte[] cmd = { (byte)frameHeader.fw_flashing };
                        byte[] len = { (byte)(page.Length & 0xff), (byte)((page.Length >> 8) & 0xff), (byte)MyGameData.checksum(page) };
                        byte[] buf = cmd.Concat(int2ByteArray(fw_page_index * fw_page_length)).Concat(len).ToArray();
                        write(buf);

                        // Sent again after 1 s without a reply; the page offset lets the boot
                        // loader answer a repeat without writing twice.
                        WaitReply(frameHeader.fw_flashing, 1000);
                    }
                    else if (fw_step == frameHeader.fw_end_restart)
                    {
                        byte[] cmd = { (byte)frameHeader.fw_end_restart };
                        byte[] buf = cmd.Concat(int2ByteArray(fw_image.Length)).Concat(new byte[] { (byte)MyGameData.checksum(fw_image) }).ToArray();
                        write(buf);

                        // Success is shown once the new application is back. bootload_mode stays
                        // set until UsbCheck reopens the device under the application product.
                        while (update_while_flag && (this.isConnected == false || this.bootload_mode))
                        {
                            Thread.Sleep(100);
                        }
                        if (update_while_flag)
                        {
                            Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                            {
                                updata_info.Content = "Success";
                            }));
                        }
                        fw_step = frameHeader.fw_null;
                        return;
                    }
                    else if (fw_step == frameHeader.fw_null)
                    {
                        // Only a flash_error reply sets fw_null while this thread runs.
                        Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                        {
                            updata_info.Content = "Flash write error";
                        }));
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
        /// Waits until the read thread moves fw_step on from step, for at most about ms
        /// milliseconds.
        /// </summary>
        private void WaitReply(frameHeader step, int ms)
        {
            for (int i = 0; i < ms / 10 && update_while_flag && fw_step == step; i++)
            {
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Four bytes, low byte first: 0x00012345 gives 45 23 01 00.
        /// </summary>
        private byte[] int2ByteArray(int value)
        {
            byte[] data = { (byte)(value & 0xff), (byte)((value >> 8) & 0xff), (byte)((value >> 16) & 0xff), (byte)((value >> 24) & 0xff) };
            return data;
        }

        /// <summary>
        /// Polled from outside. Opens the application, or the boot loader when the application is
        /// absent, and probes it with an empty frame. On failure it closes the handle and restarts
        /// the libusb context so that a replugged or restarted device can be reopened.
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
                this.bootload_mode = false;
                if (this.lib_usb_handle == IntPtr.Zero)
                {
                    this.lib_usb_handle = libusbWindows.libusb_open_device_with_vid_pid(context, usbVID, usbBootPID);
                    this.bootload_mode = this.lib_usb_handle != IntPtr.Zero;
                }
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    libusbWindows.libusb_claim_interface(this.lib_usb_handle, 0);
                }
            }

            // Code 0 is no command for the application or the boot loader, so the probe also runs
            // during an update; that is how the restarts into and out of the boot loader are seen.
            Result ret = Result.Other;
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                byte[] bytes = new byte[64];
                ret = write(bytes);
            }

            if (this.lib_usb_handle != IntPtr.Zero && ret == Result.Success)
            {
                this.isConnected = true;
            }
            else
            {
                this.isConnected = false;
                this.bootload_mode = false;
                if (this.lib_usb_handle != IntPtr.Zero)
                {
                    libusbWindows.libusb_close(this.lib_usb_handle);
                    this.lib_usb_handle = IntPtr.Zero;
                    this.lib_usb_dev = IntPtr.Zero;
                    libusbWindows.libusb_exit(context);

                    context = IntPtr.Zero;
                    libusbWindows.libusb_init(ref context);
                }
            }

            if (this.isConnected != lastConnectStatus)
            {
                if (this.isConnected)
                {
                    SimHub.Logging.Current.Info(this.bootload_mode ? "  Found Taltavio XF1-USB boot loader" : "  Found Taltavio XF1-USB Device");
                    this.lib_usb_dev = libusbWindows.libusb_get_device(this.lib_usb_handle);
                    DeviceDescriptor descriptor = new DeviceDescriptor();
                    libusbWindows.libusb_get_device_descriptor(this.lib_usb_dev, ref descriptor);

                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        // The boot loader is shown as boot mode and leaves version at 0; the
                        // application's bcdDevice is its firmware version.
                        if (this.bootload_mode)
                        {
                            version_info.Content = "Boot";
                        }
                        else
                        {
                            version_info.Content = "v" + descriptor.bcdDevice;
                            version = descriptor.bcdDevice;
                        }
                    }));

                    // The application gets the brightness again after each connect.
                    if (this.bootload_mode == false)
                    {
                        led_brightness_changed = true;
                    }
                }
                else
                {
                    SimHub.Logging.Current.Error("  No available Taltavio XF1-USB Device found");
                    Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                    {
                        version_info.Content = "";
                        version = 0;
                        // A running update goes through the device's restarts and keeps its
                        // progress shown.
                        if (fw_step == frameHeader.fw_null)
                        {
                            updata_bar.Value = 0;
                            updata_info.Content = "0/0";
                        }
                    }));
                }
            }
            lastConnectStatus = this.isConnected;
        }

        LibUsbWindows libusbWindows = new LibUsbWindows();
        IntPtr context = IntPtr.Zero;

        private bool UpdateFlag = true;

        /// <summary>
        /// Every USB frame is 65 bytes: a 0x14 prefix byte and up to 64 payload bytes, sent on OUT
        /// endpoint 0x05. The 1 s timeout keeps a device that stops reading from holding a thread
        /// End waits for.
        /// </summary>
        private Result write(byte[] bytes)
        {
            Result ret = Result.Other;
            byte[] buf = new byte[65];
            buf[0] = 0x14;
            Array.Copy(bytes, 0, buf, 1, bytes.Length);
            if (this.lib_usb_handle != IntPtr.Zero)
            {
                ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x05, buf, 65, out int pInt, 1000);
            }

            return ret;
        }

        private bool readDataThreadFlag = true;
        private void readDataThread()
        {
            while (readDataThreadFlag)
            {
                try
                {
                    // Only the boot loader answers, so the endpoint is read only there; otherwise
                    // the loop backs off to 1 s.
                    if (this.isConnected == true && this.bootload_mode == true)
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
                        // Read on IN endpoint 0x84 with a 100 ms timeout, so the loop sees its
                        // flag and End can join it. The first byte of the 65 is dropped.
                        Result ret = libusbWindows.libusb_bulk_transfer(this.lib_usb_handle, 0x84, recv_buff, 65, out int pInt, 100);

                        if (ret == Result.Success)
                        {
                            // Reply: [errorHeader code][page offset, 4 bytes, low byte first].
                            // flash_start answers fw_start; the others answer fw_flashing.
                            Array.Copy(recv_buff, 1, bytes, 0, bytes.Length);
                            errorHeader code = (errorHeader)bytes[0];
                            int offset = bytes[1] | (bytes[2] << 8) | (bytes[3] << 16) | (bytes[4] << 24);

                            // A reply moves the update on only when it matches the current step
                            // and page, so late or repeated replies are ignored.
                            if ((fw_step == frameHeader.fw_start) && (code == errorHeader.flash_start))
                            {
                                fw_step = frameHeader.fw_write;
                            }
                            else if ((fw_step == frameHeader.fw_start || fw_step == frameHeader.fw_flashing) && (code == errorHeader.flash_error))
                            {
                                SimHub.Logging.Current.Error("  XF1-USB flash write error at offset " + offset);
                                fw_step = frameHeader.fw_null;
                            }
                            else if ((fw_step == frameHeader.fw_flashing) && (offset == fw_page_index * fw_page_length))
                            {
                                if (code == errorHeader.flash_success)
                                {
                                    // After the last page the image is complete.
                                    fw_page_index = fw_page_index + 1;
                                    if (fw_page_index == fw_page_list.Count)
                                    {
                                        fw_step = frameHeader.fw_end_restart;
                                    }
                                    else
                                    {
                                        fw_step = frameHeader.fw_write;
                                    }
                                }
                                else if (code == errorHeader.crc_error)
                                {
                                    // The page arrived damaged and is sent again.
                                    fw_step = frameHeader.fw_write;
                                }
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
        /// Bit i of the result is set when LED first + i has any non-zero channel. Example: LEDs 0
        /// and 2 lit give 0b0101 = 5. LEDs beyond what the driver returned stay off.
        /// </summary>
        private uint shiftLightBits(Color[] colors, int first)
        {
            uint bits = 0;
            for (int i = 0; i < 4 && first + i < colors.Length; i++)
            {
                if ((colors[first + i].R + colors[first + i].G + colors[first + i].B) > 0)
                {
                    bits |= (1U << i);
                }
            }
            return bits;
        }

        string last_game_code = null;
        string last_profile_name = null;
        private void uiUpdate()
        {
            while (UpdateFlag)
            {
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Label and icon are refreshed only when the profile name or game code
                    // changes, so the UI is not rebuilt every 200 ms.
                    if (ledsDriver != null)
                    {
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
                    }
                }));
                Thread.Sleep(200);
            }
        }

        private void Update()
        {
            while (UpdateFlag)
            {
                try
                {
                    if (ledsDriver != null)
                    {
                        // 12 LEDs in three groups of 4, one group per shift-light field.
                        Color[] colors = ledsDriver.GetResult();
                        DataStruct.GameData_60Hz.data.rpm_shift_light1 = shiftLightBits(colors, 0);
                        DataStruct.GameData_60Hz.data.rpm_shift_light2 = shiftLightBits(colors, 4);
                        DataStruct.GameData_60Hz.data.rpm_shift_light3 = shiftLightBits(colors, 8);
                    }

                    // Nothing is sent to the boot loader, and telemetry pauses while an update
                    // runs so its writes do not interleave with the firmware frames.
                    if (this.isConnected == false || this.bootload_mode || fw_step != frameHeader.fw_null)
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    // Setting frame: [4][brightness 0..100]. It goes out between two telemetry
                    // frames.
                    if (led_brightness_changed)
                    {
                        led_brightness_changed = false;
                        byte[] setting = { (byte)frameHeader.setting, (byte)led_brightness };
                        write(setting);
                    }

                    byte[] bytes;
                    // An 11-slot cycle (0..10). Slots 0, 4 and 8 send the three 10 Hz frames;
                    // every other slot sends the 60 Hz frame, 8 times per cycle.
                    switch (sent_tick)
                    {
                        case 0:
                            bytes = DataStruct.GameData_10Hz_1.getData();
                            break;
                        case 4:
                            bytes = DataStruct.GameData_10Hz_2.getData();
                            break;
                        case 8:
                            bytes = DataStruct.GameData_10Hz_3.getData();
                            break;
                        default:
                            bytes = DataStruct.GameData_60Hz.getData();
                            break;
                    }
                    write(bytes);
                    sent_tick = sent_tick + 1;

                    // The cycle starts again once slot 10 has been sent.
                    if (sent_tick == 11)
                    {
                        sent_tick = 0;
                    }

                    System.Threading.Thread.Sleep(10);
                }
                catch (Exception ex)
                {
                    SimHub.Logging.Current.Error(ex);
                    Thread.Sleep(1000);
                    continue;
                }
            }
        }
    }
}
