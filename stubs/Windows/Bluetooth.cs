// Stand-in for the Windows BLE API (a device API, not served): only the types and members
// BLEInterface calls. No BLE adapter is present: GetDefaultAsync completes with null, so nothing
// below is ever reached with a device.
using System;
using System.Collections.Generic;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3,
    }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        TResult GetResults();
    }

    /// <summary>An operation that has already finished: a handler set on it runs at once.</summary>
    internal class CompletedOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly TResult result;
        private AsyncOperationCompletedHandler<TResult> completed;

        public CompletedOperation(TResult result)
        {
            this.result = result;
        }

        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                value?.Invoke(this, AsyncStatus.Completed);
            }
        }

        public TResult GetResults()
        {
            return result;
        }
    }
}

namespace Windows.Foundation.Metadata
{
    public static class ApiInformation
    {
        /// <summary>This machine has no Windows API contract.</summary>
        public static bool IsApiContractPresent(string contractName, ushort majorVersion)
        {
            // Always false here, whatever the contract, unlike Windows, which reports true for
            // contracts the system provides.
            return false;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal class ByteBuffer : IBuffer
    {
        public ByteBuffer(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public uint Length
        {
            get { return (uint)Data.Length; }
        }
    }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static IBuffer CreateFromByteArray(byte[] value)
        {
            return new ByteBuffer((byte[])value.Clone());
        }

        public static void CopyToByteArray(IBuffer buffer, out byte[] value)
        {
            // Only a buffer made by CreateFromByteArray works here; any other IBuffer throws
            // InvalidCastException, unlike Windows, which copies any buffer.
            value = (byte[])((ByteBuffer)buffer).Data.Clone();
        }
    }
}

namespace Windows.Devices.Radios
{
    public enum RadioKind
    {
        Other = 0,
        Bluetooth = 3,
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind
    {
        AssociationEndpoint = 5,
    }

    public class DeviceInformation
    {
        public string Id { get; internal set; }

        public string Name { get; internal set; }

        public IReadOnlyDictionary<string, object> Properties { get; internal set; } = new Dictionary<string, object>();

        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind)
        {
            // The filter, extra properties and kind are ignored here; Windows uses them to choose
            // which devices the watcher reports.
            return new DeviceWatcher();
        }
    }

    public class DeviceInformationUpdate
    {
        public string Id { get; internal set; }
    }

    /// <summary>With no adapter there is nothing to find: a started watcher only completes.</summary>
    public class DeviceWatcher
    {
#pragma warning disable CS0067 // no device is ever found, added, updated or removed
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Removed;
#pragma warning restore CS0067
        public event TypedEventHandler<DeviceWatcher, object> EnumerationCompleted;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        public void Start()
        {
            // Raised at once on the caller's thread here; Windows raises it later, from another
            // thread, when enumeration finishes.
            EnumerationCompleted?.Invoke(this, null);
        }

        public void Stop()
        {
            Stopped?.Invoke(this, null);
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode
    {
        Passive = 0,
        Active = 1,
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus
    {
        Disconnected = 0,
        Connected = 1,
    }

    public class BluetoothAdapter
    {
        public bool IsLowEnergySupported { get; internal set; }

        /// <summary>This machine has no BLE adapter.</summary>
        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            // Always null here; Windows gives the default adapter when the machine has one.
            return new CompletedOperation<BluetoothAdapter>(null);
        }
    }

    public class BluetoothLEDevice : IDisposable
    {
#pragma warning disable CS0067 // no device is ever reached, so its status never changes
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;
#pragma warning restore CS0067

        public BluetoothConnectionStatus ConnectionStatus { get; internal set; }

        public DeviceInformation DeviceInformation { get; internal set; }

        /// <summary>No device can be reached without an adapter.</summary>
        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new CompletedOperation<BluetoothLEDevice>(null);
        }

        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync()
        {
            // Always an empty service list here, whereas Windows reads the device's services.
            return new CompletedOperation<GattDeviceServicesResult>(new GattDeviceServicesResult());
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattClientCharacteristicConfigurationDescriptorValue
    {
        None = 0,
        Notify = 1,
        Indicate = 2,
    }

    public enum GattProtectionLevel
    {
        Plain = 0,
    }

    public enum GattWriteOption
    {
        WriteWithResponse = 0,
        WriteWithoutResponse = 1,
    }

    public enum GattCommunicationStatus
    {
        Success = 0,
        Unreachable = 1,
    }

    public class GattDeviceServicesResult
    {
        public IReadOnlyList<GattDeviceService> Services { get; internal set; } = new List<GattDeviceService>();
    }

    public class GattDeviceService : IDisposable
    {
        public Guid Uuid { get; internal set; }

        public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        {
            return new List<GattCharacteristic>();
        }

        public void Dispose()
        {
        }
    }

    public class GattCharacteristic
    {
        public Guid Uuid { get; internal set; }

        public GattProtectionLevel ProtectionLevel { get; set; }

        /// <summary>With no device on the other end, nothing can be reached.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            // The value and option are ignored and Unreachable is always returned, unlike Windows,
            // which sends the write to the device.
            return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
        }

        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new CompletedOperation<GattCommunicationStatus>(GattCommunicationStatus.Unreachable);
        }
    }

    public class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }
}
