/*
 * Finds, connects to and writes to one Bluetooth LE device whose name contains bleDevicName, and
 * shows in a WPF TextBlock whether an adapter is available. The constructor starts a polling
 * thread. Every 2 seconds it asks Windows for the default adapter, starts a DeviceWatcher once an
 * LE-capable adapter is seen, updates the label through the UI dispatcher, and rebuilds the GATT
 * links when any characteristic field is missing. Discovery runs through WinRT completion
 * callbacks, in the order DeviceWatcher_Added, ConnectToSelectedDevice, FindService,
 * SetCharacteristic. These fill the characteristic fields that Write and OtaWrite send through.
 * End stops the loop and releases the device, services and watcher.
 */
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.Advertisement;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using Windows.Storage.Streams;
using Windows.Devices;
using Windows.Foundation;
using Windows.Security.Cryptography;

namespace bluetoothLE
{
    public class BLEInterface
    {

        /// <summary>
        /// Set only by the polling thread: true when the device link is up and all four
        /// characteristic fields are filled.
        /// </summary>
        public bool isConnected = false;
        /// <summary>
        /// Value of isConnected at the end of the previous pass; the connection log line is written
        /// only when the two differ or on a first pass.
        /// </summary>
        private bool lastConnectStatus = false;

        /// <summary>
        /// Written from the adapter query's completion callback, which may run after the same pass
        /// has already read it.
        /// </summary>
        public bool isAdapterConnected = false;
        /// <summary>
        /// Paired with isAdapterConnected so the status label is rewritten only when availability
        /// changes.
        /// </summary>
        private bool lastAdapterConnectStatus = false;

        /// <summary>
        /// Loop condition of AdapterCheck; once End clears it, the loop exits after its current
        /// pass and sleep.
        /// </summary>
        private bool AdapterCheck_flag = true;
        /// <summary>
        /// Forces the label update and log lines on the first pass; End sets it back so a later run
        /// reports again.
        /// </summary>
        private bool frist_running = true;

        /// <summary>
        /// Matched with Contains against the lowercased device name, so it must stay lowercase; a
        /// name such as "Taltavio XF1S BLE" matches.
        /// </summary>
        public string bleDevicName = "taltavio xf1s ble";

        /// <summary>
        /// Both are looked up in the HID service; SetCharacteristic stores the tx one as the write
        /// characteristic and the rx one as the notify characteristic.
        /// </summary>
        public static Guid ble_tx_characteristics_guid = new Guid("00010203-0405-0607-0809-0a0b0c0d2b11");
        public static Guid ble_rx_characteristics_guid = new Guid("00010203-0405-0607-0809-0a0b0c0d2b10");

        /// <summary>
        /// The OTA channel uses this one characteristic for both writing and notifications (see
        /// SetCharacteristic).
        /// </summary>
        public static Guid ble_ota_characteristics_guid = new Guid("00010203-0405-0607-0809-0a0b0c0d2b12");
        /// <summary>
        /// FindService keeps the service with this Uuid and takes the OTA characteristic from it.
        /// </summary>
        public static Guid ble_ota_service_guid = new Guid("00010203-0405-0607-0809-0a0b0c0d1912");

        /// <summary>
        /// Service holding the tx and rx characteristics; discovery disposes every service other
        /// than this one and the OTA one.
        /// </summary>
        public static Guid ble_hid_service_guid = new Guid("00010203-0405-0607-0809-0a0b0c0d1910");

        /// <summary>
        /// ConnectToSelectedDevice replaces it and disposes the earlier object; End disposes it and
        /// sets it to null.
        /// </summary>
        private BluetoothLEDevice CurrentDevice = null;

        /// <summary>
        /// Kept while their characteristics are in use; End disposes them, and so does AdapterCheck
        /// before each rediscovery.
        /// </summary>
        public GattDeviceService CurrentHidService = null;
        public GattDeviceService CurrentOtaService = null;

        /// <summary>
        /// Read by Write; the polling thread clears it before rediscovery, so readers copy it to a
        /// local first.
        /// </summary>
        public GattCharacteristic CurrentWriteCharacteristic = null;
        public GattCharacteristic CurrentNotifyCharacteristic = null;

        /// <summary>
        /// Both fields hold the same object once set, because SetCharacteristic assigns the one OTA
        /// characteristic to each.
        /// </summary>
        public GattCharacteristic CurrentOtaWriteCharacteristic = null;
        public GattCharacteristic CurrentOtaNotifyCharacteristic = null;

        /// <summary>
        /// Descriptor value that EnableNotifications writes to request notifications.
        /// </summary>
        private const GattClientCharacteristicConfigurationDescriptorValue CHARACTERISTIC_NOTIFICATION_TYPE = GattClientCharacteristicConfigurationDescriptorValue.Notify;


        /// <summary>
        /// Static, so shared by every instance; StartBleDeviceWatcher empties it each time it
        /// creates a watcher.
        /// </summary>
        private static List<DeviceInformation> interfaces = new List<DeviceInformation>();
        /// <summary>
        /// Last device passed to ConnectToSelectedDevice; while it is set, the polling thread can
        /// replay discovery with it.
        /// </summary>
        private DeviceInformation CurrentDeviceInformation = null;
        /// <summary>
        /// Null means no watcher, and the polling thread then starts one; ConnectToSelectedDevice
        /// sets it back to null when the device lookup returns null.
        /// </summary>
        private DeviceWatcher deviceWatcher = null;
        /// <summary>
        /// AQS filter passed to CreateWatcher; it selects association endpoints by ProtocolId.
        /// </summary>
        private const string BTLEDeviceWatcherAQSString = "(System.Devices.Aep.ProtocolId:=\"{bb7bb05e-5972-42b5-94fc-76eaa7084d49}\")";

        /// <summary>
        /// UI element owned by the dispatcher thread, so every change to it goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private TextBlock bleadapter_status;


        /// <summary>
        /// Starts polling at once. The thread is a foreground thread by default, so it keeps
        /// running until End clears AdapterCheck_flag.
        /// </summary>
        public BLEInterface(ref TextBlock bleadapter_status) {
            this.bleadapter_status = bleadapter_status;

            Thread AdapterCheck_thread = new Thread(new ThreadStart(AdapterCheck));
            AdapterCheck_thread.Start();
        }

        private void AdapterCheck() {
            // The adapter query below is not awaited. Its handler sets isAdapterConnected later,
            // possibly after this pass has read the value, so the label can lag one pass behind.
            while (AdapterCheck_flag) {

                /* BluetoothAdapter check working !!! */
                BluetoothAdapter.GetDefaultAsync().Completed = new AsyncOperationCompletedHandler<BluetoothAdapter>(
                    (asyncInfo, asyncStatus) => {
                        BluetoothAdapter adapter;
                        switch (asyncStatus) {
                            case AsyncStatus.Completed:
                                adapter = asyncInfo.GetResults();
                                // An adapter without LE support counts as unavailable, the same as
                                // a failed or cancelled query in the default branch.
                                if (adapter != null && adapter.IsLowEnergySupported) {
                                    // The watcher is created only while deviceWatcher is null.
                                    // Later passes leave a running watcher alone. If
                                    // ConnectToSelectedDevice drops the watcher, the next pass
                                    // starts a new one.
                                    if (deviceWatcher == null) {
                                        /* BLE device watcher start !!! */
                                        StartBleDeviceWatcher();
                                    }
                                    isAdapterConnected = true;
                                }
                                else {
                                    /* No BLE device */
                                    isAdapterConnected = false;
                                }
                                break;
                            default:
                                /* No BLE adapter */
                                isAdapterConnected = false;
                                break;
                        }
                    });

                // Invoke blocks this thread until the UI thread has run the update.
                System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                    // Example: for passes seeing false, false, true, the red label is written on
                    // the first pass and the blue label on the third; the second pass writes
                    // nothing.
                    if (isAdapterConnected != lastAdapterConnectStatus || frist_running) {
                        if (isAdapterConnected) {
                            SimHub.Logging.Current.Info($"  Found BLE adapter");
                            bleadapter_status.Text = "BLE adapter available";
                            bleadapter_status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(25, 130, 250));
                        }
                        else {
                            bleadapter_status.Text = "BLE adapter not available";
                            bleadapter_status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
                            SimHub.Logging.Current.Error($"  No available BLE adapter found");
                        }
                    }
                    lastAdapterConnectStatus = isAdapterConnected;
                }));


                /* check device and gatt */
                if (CurrentDevice != null && CurrentDevice.ConnectionStatus == BluetoothConnectionStatus.Connected &&
                    CurrentWriteCharacteristic != null && CurrentNotifyCharacteristic != null && CurrentOtaWriteCharacteristic != null && CurrentOtaNotifyCharacteristic != null) {

                    // Connected requires both the device link and all four characteristic fields.
                    isConnected = true;
                }
                else {
                    // Rediscovery happens only when a characteristic is missing; if all are set
                    // but the link is down, the pass just reports not connected.
                    if (CurrentWriteCharacteristic == null || CurrentNotifyCharacteristic == null || CurrentOtaWriteCharacteristic == null || CurrentOtaNotifyCharacteristic == null) {
                        /* try to get gatt again */
                        if (CurrentDeviceInformation != null) {
                            if (CurrentHidService != null) {
                                CurrentHidService.Dispose();
                                CurrentHidService = null;
                            }
                            if (CurrentOtaService != null) {
                                CurrentOtaService.Dispose();
                                CurrentOtaService = null;
                            }
                            CurrentWriteCharacteristic = null;
                            CurrentNotifyCharacteristic = null;
                            CurrentOtaWriteCharacteristic = null;
                            CurrentOtaNotifyCharacteristic = null;

                            // Passing the current watcher as sender satisfies the sender check in
                            // DeviceWatcher_Added, which then reconnects through
                            // ConnectToSelectedDevice.
                            DeviceWatcher_Added(deviceWatcher, CurrentDeviceInformation);
                        }
                    }
                    isConnected = false;
                }

                if (isConnected != lastConnectStatus || frist_running) {
                    if (isConnected) {
                        SimHub.Logging.Current.Info($"  Found Taltavio XF1 BLE Device");
                    }
                    else {
                        // The error text tells a missing characteristic apart from a link that is
                        // down.
                        if (CurrentWriteCharacteristic == null || CurrentNotifyCharacteristic == null || CurrentOtaWriteCharacteristic == null || CurrentOtaNotifyCharacteristic == null) {
                            SimHub.Logging.Current.Error($"  No available Taltavio BLE Device found, gatt is null");
                        }
                        else {
                            SimHub.Logging.Current.Error($"  No available Taltavio BLE Device found");
                        }
                    }
                }
                lastConnectStatus = isConnected;
                frist_running = false;
                // Sets the poll period, and so the delay before End takes effect on this loop.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Stops polling and releases everything. Only the flag stops the loop, so the poll thread
        /// may still be mid-pass when this returns.
        /// </summary>
        public void End() {
            System.Windows.Application.Current.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() => {
                bleadapter_status.Text = "BLE disabled";
                bleadapter_status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
            }));

            AdapterCheck_flag = false;

            // Cleared first so that later passes have no device to rediscover with.
            CurrentDeviceInformation = null;

            if (CurrentHidService != null) {
                CurrentHidService.Dispose();
                CurrentHidService = null;
            }
            if (CurrentOtaService != null) {
                CurrentOtaService.Dispose();
                CurrentOtaService = null;
            }
            CurrentWriteCharacteristic = null;
            CurrentNotifyCharacteristic = null;
            CurrentOtaWriteCharacteristic = null;
            CurrentOtaNotifyCharacteristic = null;

            if (CurrentDevice != null) {
                CurrentDevice.Dispose();
                CurrentDevice = null;
            }
            if (deviceWatcher != null) {
                // Stopped and dropped so that a later start creates a new watcher.
                deviceWatcher.Stop();
                deviceWatcher = null;
            }

            frist_running = true;

            SimHub.Logging.Current.Error($"  Taltavio BLE Device is off");
        }

        /// <summary>
        /// Creates and starts a watcher for association endpoints. The requested property set
        /// depends on whether UniversalApiContract version 5 is present, and only the newer set
        /// includes LastSeenTime.
        /// </summary>
        private void StartBleDeviceWatcher() {
            string[] requestedProperties = null;
            if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 5)) {
                // Additional properties we would like about the device.
                // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
                requestedProperties = new string[] { "System.Devices.GlyphIcon", "System.Devices.Aep.Category","System.Devices.Aep.ContainerId",
                    "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.IsPaired",
                    "System.Devices.Aep.IsPresent", "System.Devices.Aep.ProtocolId",  "System.Devices.Aep.Bluetooth.Le.IsConnectable",
                    "System.Devices.Aep.SignalStrength",  "System.Devices.Aep.Bluetooth.LastSeenTime", "System.Devices.Aep.Bluetooth.Le.IsConnectable"};
                deviceWatcher = DeviceInformation.CreateWatcher(BTLEDeviceWatcherAQSString, requestedProperties, DeviceInformationKind.AssociationEndpoint);
            }
            else {
                // Additional properties we would like about the device.
                // Property strings are documented here https://msdn.microsoft.com/en-us/library/windows/desktop/ff521659(v=vs.85).aspx
                requestedProperties = new string[] { "System.Devices.GlyphIcon", "System.Devices.Aep.Category", "System.Devices.Aep.ContainerId",
                    "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.IsConnected", "System.Devices.Aep.IsPaired", "System.Devices.Aep.IsPresent",
                    "System.Devices.Aep.ProtocolId",  "System.Devices.Aep.Bluetooth.Le.IsConnectable", "System.Devices.Aep.SignalStrength"};
                deviceWatcher = DeviceInformation.CreateWatcher(BTLEDeviceWatcherAQSString, requestedProperties, DeviceInformationKind.AssociationEndpoint);
            }


            // Register event handlers before starting the watcher.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Removed += DeviceWatcher_Removed;
            deviceWatcher.EnumerationCompleted += DeviceWatcher_EnumerationCompleted;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;

            // Start over with an empty collection.
            interfaces.Clear();

            // Start the watcher. Active enumeration is limited to approximately 30 seconds.
            // This limits power usage and reduces interference with other Bluetooth activities.
            // To monitor for the presence of Bluetooth LE devices for an extended period,
            // use the BluetoothLEAdvertisementWatcher runtime class. See the BluetoothAdvertisement
            // sample for an example.
            deviceWatcher.Start();
        }

        /// <summary>
        /// The polling thread also calls this directly; events from any watcher other than the
        /// current one are ignored.
        /// </summary>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation deviceInfo) {
            if (sender == deviceWatcher) {
                if (!string.IsNullOrEmpty(deviceInfo.Name)) {
                    // A requested property may hold null; comparing the bool? with true turns null
                    // into false.
                    var isBTLEDevice = (bool?)deviceInfo.Properties["System.Devices.Aep.Bluetooth.Le.IsConnectable"] == true ? true : false;
                    var isPaired = (bool?)deviceInfo.Properties["System.Devices.Aep.IsPaired"] == true ? true : false;
                    var isConnect = (bool?)deviceInfo.Properties["System.Devices.Aep.IsConnected"] == true ? true : false;
                    // Every match calls ConnectToSelectedDevice, so each repeated Added event for
                    // the device starts another connection.
                    if ((isConnect || isPaired || isBTLEDevice)&& deviceInfo.Name.ToLower().Contains(bleDevicName)) {
                        ConnectToSelectedDevice(deviceInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Stores deviceInfo before the lookup, so the polling thread can retry even if the lookup
        /// fails or is cancelled.
        /// </summary>
        public void ConnectToSelectedDevice(DeviceInformation deviceInfo) {
            CurrentDeviceInformation = deviceInfo;

            IAsyncOperation<BluetoothLEDevice> t = BluetoothLEDevice.FromIdAsync(deviceInfo.Id);
            t.Completed = new AsyncOperationCompletedHandler<BluetoothLEDevice>(
                (asyncInfo, asyncStatus) => {
                    switch (asyncStatus) {
                        case AsyncStatus.Completed:
                            if (asyncInfo.GetResults() != null) {
                                // BluetoothLEDevice object is created successfully. The device of
                                // an earlier attempt is released before it is replaced.
                                if (CurrentDevice != null && CurrentDevice != asyncInfo.GetResults()) {
                                    CurrentDevice.ConnectionStatusChanged -= CurrentDevice_ConnectionStatusChanged;
                                    CurrentDevice.Dispose();
                                }
                                CurrentDevice = asyncInfo.GetResults();
                                // Assigned before FindService because FindService reads
                                // CurrentDevice.
                                CurrentDevice.ConnectionStatusChanged += CurrentDevice_ConnectionStatusChanged;
                                FindService();
                                break;
                            }
                            else {
                                // A null device stops and drops the watcher, if one runs. The next
                                // poll pass that finds an LE adapter then starts a fresh one.
                                deviceWatcher?.Stop();
                                deviceWatcher = null;
                                break;
                            }
                        // Failed or cancelled lookups change nothing here; the polling thread
                        // retries while a characteristic is missing.
                        default:
                            break;
                    }
                });
        }


        /// <summary>
        /// Queries the services of CurrentDevice and keeps the HID and OTA ones. If the query
        /// fails, the characteristic fields stay null and the polling thread retries.
        /// </summary>
        private void FindService() {

            CurrentDevice.GetGattServicesAsync().Completed = new AsyncOperationCompletedHandler<GattDeviceServicesResult>(
                (asyncInfo, asyncStatus) => {
                    switch (asyncStatus) {
                        case AsyncStatus.Completed:
                            IReadOnlyList<GattDeviceService> services = asyncInfo.GetResults().Services;
                            foreach (GattDeviceService service in services) {
                                if (service.Uuid.Equals(ble_hid_service_guid)) {
                                    CurrentHidService = service;

                                    // Indexing [0] takes the first match, so the service must have
                                    // at least one characteristic with that Uuid.
                                    SetCharacteristic(CurrentHidService.GetCharacteristics(ble_tx_characteristics_guid)[0]);
                                    SetCharacteristic(CurrentHidService.GetCharacteristics(ble_rx_characteristics_guid)[0]);

                                }
                                else if (service.Uuid.Equals(ble_ota_service_guid)) {
                                    CurrentOtaService = service;
                                    SetCharacteristic(CurrentOtaService.GetCharacteristics(ble_ota_characteristics_guid)[0]);
                                }
                                else {
                                    // Services not kept are disposed here; End or a rediscovery
                                    // disposes the kept ones.
                                    service.Dispose();
                                }
                            }
                            break;
                        default:
                            break;
                    }
                });
        }

        /// <summary>
        /// Routes by Uuid with independent checks, so an unknown Uuid is only logged.
        /// </summary>
        private void SetCharacteristic(GattCharacteristic gattCharacteristic) {
            SimHub.Logging.Current.Info($"  Get gatt <{gattCharacteristic.Uuid.ToString()}>");

            if (gattCharacteristic.Uuid.Equals(ble_tx_characteristics_guid)) {
                CurrentWriteCharacteristic = gattCharacteristic;
            }
            if (gattCharacteristic.Uuid.Equals(ble_rx_characteristics_guid)) {
                CurrentNotifyCharacteristic = gattCharacteristic;
                CurrentNotifyCharacteristic.ProtectionLevel = GattProtectionLevel.Plain;
            }

            if (gattCharacteristic.Uuid.Equals(ble_ota_characteristics_guid)) {
                CurrentOtaWriteCharacteristic = gattCharacteristic;
                CurrentOtaNotifyCharacteristic = gattCharacteristic;
                CurrentOtaNotifyCharacteristic.ProtectionLevel = GattProtectionLevel.Plain;
            }
        }


        /// <summary>
        /// The watcher's Updated, Removed, EnumerationCompleted and Stopped events change no state
        /// here, so a removed device stays in CurrentDeviceInformation.
        /// </summary>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate) {

        }

        private void DeviceWatcher_Removed(DeviceWatcher sender, DeviceInformationUpdate deviceInfoUpdate) {

        }
        private void DeviceWatcher_EnumerationCompleted(DeviceWatcher sender, object e) {

        }

        private void DeviceWatcher_Stopped(DeviceWatcher sender, object e) {


        }

        /// <summary>
        /// Sends without response and returns before the write finishes. Callers get no status
        /// back, and the data is dropped when no write characteristic is set.
        /// </summary>
        public void Write(byte[] data) {
            // Read once, since the poll thread may clear the field for rediscovery.
            GattCharacteristic characteristic = CurrentWriteCharacteristic;
            if (characteristic != null) {
                // BT_Code: Writes the value from the buffer to the characteristic.
                characteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data), GattWriteOption.WriteWithoutResponse).
                    Completed = new AsyncOperationCompletedHandler<GattCommunicationStatus>(
                    (asyncInfo, asyncStatus) => {
                        switch (asyncStatus) {
                            case AsyncStatus.Completed:
                                GattCommunicationStatus result = asyncInfo.GetResults();
                                break;
                            default:
                                break;
                        }
                    });
            }
        }
        /// <summary>
        /// Works like Write, but sends through the OTA characteristic, copied to a local for the
        /// same reason.
        /// </summary>
        public void OtaWrite(byte[] data) {
            GattCharacteristic characteristic = CurrentOtaWriteCharacteristic;
            if (characteristic != null) {
                // BT_Code: Writes the value from the buffer to the characteristic.
                characteristic.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data), GattWriteOption.WriteWithoutResponse).
                    Completed = new AsyncOperationCompletedHandler<GattCommunicationStatus>(
                    (asyncInfo, asyncStatus) => {
                        switch (asyncStatus) {
                            case AsyncStatus.Completed:
                                GattCommunicationStatus result = asyncInfo.GetResults();
                                break;
                            default:
                                break;
                        }
                    });
            }
        }

        /// <summary>
        /// Only writes a debug line naming the device and its state; the polling thread reads
        /// ConnectionStatus itself.
        /// </summary>
        private void CurrentDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args) {
            if (sender == CurrentDevice) {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Connected) {
                    Debug.WriteLine(CurrentDevice.DeviceInformation.Name + " 已连接: Connected");
                }
                else {
                    Debug.WriteLine(CurrentDevice.DeviceInformation.Name + " 未连接: Disconnected");
                }

            }
        }


        /// <summary>
        /// Writes the notification descriptor. On Unreachable it retries as long as the
        /// characteristic is still the current notify or OTA notify one; any other result ends it.
        /// </summary>
        private void EnableNotifications(GattCharacteristic characteristic) {
            // 向 Characteristic 发送 Notification 请求
            characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(CHARACTERISTIC_NOTIFICATION_TYPE).Completed = new AsyncOperationCompletedHandler<GattCommunicationStatus>(
                (asyncInfo, asyncStatus) => {
                    switch (asyncStatus) {
                        case AsyncStatus.Completed:
                            GattCommunicationStatus result = asyncInfo.GetResults();
                            if (result == GattCommunicationStatus.Unreachable) {
                                if (characteristic == CurrentNotifyCharacteristic && CurrentNotifyCharacteristic != null) {
                                    EnableNotifications(CurrentNotifyCharacteristic);
                                }
                                if (characteristic == CurrentOtaNotifyCharacteristic && CurrentOtaNotifyCharacteristic != null) {
                                    EnableNotifications(CurrentOtaNotifyCharacteristic);
                                }
                            }
                            break;
                        default:
                            break;
                    }
                });
        }

        /// <summary>
        /// Copies the notified value and formats it as space-separated hex; for example, bytes 0x0A
        /// and 0x0B give "0A 0B".
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args) {

            byte[] bs;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out bs);
            string str = BitConverter.ToString(bs).Replace("-", " ");
        }

    }
}
