// Stand-in for the vJoy driver's .NET wrapper, so the receiver builds and runs where the driver is
// missing; on Windows the real vJoyInterfaceWrap.dll replaces it. It holds only the members that
// ReceiverCore calls, keeps each device's last axis values and buttons where a test can read them,
// and prints a line whenever one of them changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace vJoyInterfaceWrap
{
    public enum VjdStat
    {
        VJD_STAT_OWN,
        VJD_STAT_FREE,
    }

    public enum HID_USAGES
    {
        HID_USAGE_X,
        HID_USAGE_Y,
        HID_USAGE_Z,
        HID_USAGE_RX,
        HID_USAGE_RY,
        HID_USAGE_SL0,
    }

    public class vJoy
    {
        /// <summary>
        /// Devices acquired by this process and not yet relinquished.
        /// </summary>
        private static readonly HashSet<uint> ownedDevices = new HashSet<uint>();

        /// <summary>
        /// Last value of each (device, axis); an axis never set reads 0.
        /// </summary>
        public static readonly ConcurrentDictionary<(uint, HID_USAGES), int> Axes =
            new ConcurrentDictionary<(uint, HID_USAGES), int>();

        /// <summary>
        /// Last state of each (device, button); a button never set reads released.
        /// </summary>
        public static readonly ConcurrentDictionary<(uint, uint), bool> Buttons =
            new ConcurrentDictionary<(uint, uint), bool>();

        public bool vJoyEnabled()
        {
            return true;
        }

        public VjdStat GetVJDStatus(uint rID)
        {
            lock (ownedDevices)
            {
                return ownedDevices.Contains(rID) ? VjdStat.VJD_STAT_OWN : VjdStat.VJD_STAT_FREE;
            }
        }

        public bool AcquireVJD(uint rID)
        {
            lock (ownedDevices)
            {
                ownedDevices.Add(rID);
            }
            return true;
        }

        public void RelinquishVJD(uint rID)
        {
            lock (ownedDevices)
            {
                ownedDevices.Remove(rID);
            }
        }

        public bool SetAxis(int value, uint rID, HID_USAGES axis)
        {
            Axes.TryGetValue((rID, axis), out int old);
            Axes[(rID, axis)] = value;
            if (old != value) Console.WriteLine($"vJoy {rID} {axis} {value}");
            return true;
        }

        public bool SetBtn(bool value, uint rID, uint nBtn)
        {
            Buttons.TryGetValue((rID, nBtn), out bool old);
            Buttons[(rID, nBtn)] = value;
            if (old != value) Console.WriteLine($"vJoy {rID} button {nBtn} {(value ? "on" : "off")}");
            return true;
        }
    }
}
