// Stand-in for SharpDX.DirectInput (a device API, not served): no game controller is attached, so
// the device list is empty and a joystick cannot be opened.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    public enum DeviceClass
    {
        All = 0,
        GameControl = 4,
    }

    [Flags]
    public enum DeviceEnumerationFlags
    {
        AllDevices = 0,
    }

    public enum DeviceType
    {
        Joystick = 20,
        Gamepad = 21,
    }

    public class DeviceInstance
    {
        public Guid InstanceGuid { get; set; }

        public Guid ProductGuid { get; set; }

        public DeviceType Type { get; set; }
    }

    public class JoystickState
    {
        public int Z { get; set; }

        public int RotationX { get; set; }

        public int RotationY { get; set; }

        public int RotationZ { get; set; }

        public int[] Sliders { get; } = new int[2];

        public bool[] Buttons { get; } = new bool[128];
    }

    public class DirectInput : IDisposable
    {
        /// <summary>The game controllers attached to this machine: none.</summary>
        private readonly List<DeviceInstance> attached = new List<DeviceInstance>();

        /// <summary>
        /// Always returns an empty list whatever class and flags are given, unlike DirectInput,
        /// which lists the devices attached.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return attached.ToList();
        }

        internal bool IsAttached(Guid instanceGuid)
        {
            return attached.Any(d => d.InstanceGuid == instanceGuid);
        }

        public void Dispose()
        {
        }
    }

    public class Joystick : IDisposable
    {
        private readonly JoystickState state = new JoystickState();

        /// <summary>
        /// Throws for every instance GUID, since nothing is ever attached in this stub.
        /// </summary>
        public Joystick(DirectInput directInput, Guid instanceGuid)
        {
            if (!directInput.IsAttached(instanceGuid))
            {
                throw new InvalidOperationException("No game controller " + instanceGuid + " is attached.");
            }
        }

        public void Acquire()
        {
        }

        public JoystickState GetCurrentState()
        {
            return state;
        }

        public void Dispose()
        {
        }
    }
}
