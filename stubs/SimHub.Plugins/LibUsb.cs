// Stand-in for SimHub's libusb wrapper (the host's; a device API, not rebuilt): a USB bus with no
// device on it. Init and exit succeed, the device list is empty, open gives IntPtr.Zero and every
// transfer fails.
using System;
using System.Runtime.InteropServices;
using SimHub.LibUsbNative.Interop.Native;

namespace SimHub.LibUsbNative.Interop
{
    /// <summary>libusb's return codes; a count is returned as a positive value.</summary>
    public enum Result
    {
        Success = 0,
        NoDevice = -4,
        Other = -99,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DeviceDescriptor
    {
        public byte bLength;
        public byte bDescriptorType;
        public ushort bcdUSB;
        public byte bDeviceClass;
        public byte bDeviceSubClass;
        public byte bDeviceProtocol;
        public byte bMaxPacketSize0;
        public ushort idVendor;
        public ushort idProduct;
        public ushort bcdDevice;
        public byte iManufacturer;
        public byte iProduct;
        public byte iSerialNumber;
        public byte bNumConfigurations;
    }
}

namespace SimHub.LibUsbNative.Interop.Native
{
    /// <summary>The bus the stand-in wrapper lists: nothing is plugged into it.</summary>
    public static class UsbBus
    {
        public static readonly IntPtr[] Devices = new IntPtr[0];
    }
}

namespace SimHub.LibUsbNative.Interop.Windows
{
    public class LibUsbWindows : IDisposable
    {
        public Result libusb_init(ref IntPtr context)
        {
            context = Marshal.AllocHGlobal(1);
            return Result.Success;
        }

        public void libusb_exit(IntPtr context)
        {
            if (context != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(context);
            }
        }

        /// <summary>Fills a null-terminated array of device pointers and returns how many there are.</summary>
        public Result libusb_get_device_list(IntPtr context, ref IntPtr list)
        {
            list = Marshal.AllocHGlobal(IntPtr.Size * (UsbBus.Devices.Length + 1));
            for (int i = 0; i < UsbBus.Devices.Length; i++)
            {
                Marshal.WriteIntPtr(list, i * IntPtr.Size, UsbBus.Devices[i]);
            }
            Marshal.WriteIntPtr(list, UsbBus.Devices.Length * IntPtr.Size, IntPtr.Zero);
            return (Result)UsbBus.Devices.Length;
        }

        public void libusb_free_device_list(IntPtr list, int unrefDevices)
        {
            if (list != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(list);
            }
        }

        public Result libusb_get_device_descriptor(IntPtr device, ref DeviceDescriptor descriptor)
        {
            return Result.NoDevice;
        }

        public byte libusb_get_device_address(IntPtr device)
        {
            return 0;
        }

        public IntPtr libusb_open_device_with_vid_pid(IntPtr context, ushort vendorId, ushort productId)
        {
            return IntPtr.Zero;
        }

        public Result libusb_claim_interface(IntPtr handle, int interfaceNumber)
        {
            return Result.NoDevice;
        }

        public void libusb_close(IntPtr handle)
        {
        }

        public IntPtr libusb_get_device(IntPtr handle)
        {
            return IntPtr.Zero;
        }

        public Result libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout)
        {
            transferred = 0;
            return Result.NoDevice;
        }

        public void Dispose()
        {
        }
    }
}
