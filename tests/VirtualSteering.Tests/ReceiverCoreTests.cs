using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using vJoyInterfaceWrap;
using Xunit;

// The tests share the receiver's fixed ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VirtualSteering.Tests
{
    public class ReceiverCoreTests : IDisposable
    {
        private readonly ReceiverCore receiver = new ReceiverCore();

        public ReceiverCoreTests()
        {
            // Discovery and heartbeat go to this machine only.
            Environment.SetEnvironmentVariable("VSTEER_BROADCAST", "127.0.0.1");
            vJoy.Axes.Clear();
            vJoy.Buttons.Clear();
        }

        public void Dispose()
        {
            receiver.Stop();
        }

        /// <summary>
        /// Builds the 41-byte packet: six little-endian floats, 11 button bytes, 6 custom button
        /// bytes; the pressed buttons are given by their byte index after the floats.
        /// </summary>
        internal static byte[] Packet(float[] axes, params int[] pressed)
        {
            var ms = new MemoryStream();
            var bw = new BinaryWriter(ms);
            foreach (float axis in axes) bw.Write(axis);
            var buttons = new byte[17];
            foreach (int i in pressed) buttons[i] = 1;
            bw.Write(buttons);
            return ms.ToArray();
        }

        internal static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 3000, "timed out");
                Thread.Sleep(20);
            }
        }

        internal static int Axis(HID_USAGES axis)
        {
            vJoy.Axes.TryGetValue((1u, axis), out int value);
            return value;
        }

        internal static bool Button(uint button)
        {
            vJoy.Buttons.TryGetValue((1u, button), out bool value);
            return value;
        }

        [Fact]
        public void PushModeWritesPacketToDevice()
        {
            receiver.Start("", false);
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] packet = Packet(new[] { 1f, 0f, 0f, 0f, 0f, 0f }, 2);
            phone.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, receiver.ActualPort));

            WaitFor(() => Button(13));
            Assert.Equal(32767, Axis(HID_USAGES.HID_USAGE_X));
            Assert.Equal("127.0.0.1", receiver.ConnectedDevice);
        }
    }
}
