/*
 * Drives a ReceiverCore over loopback UDP and checks what it writes to vJoy device 1, read back
 * from the wrapper's static Axes and Buttons dictionaries. Each test builds packets with Packet
 * and sends them from a local UdpClient. It then polls with WaitFor until a button that the packet
 * changes shows up, and asserts the rest. The constructor clears the shared dictionaries and
 * Dispose stops the receiver, so device state and ports don't carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
            // The dictionaries are static, so a value left by an earlier test could satisfy a
            // WaitFor before the new packet arrives.
            vJoy.Axes.Clear();
            vJoy.Buttons.Clear();
        }

        public void Dispose()
        {
            // Frees the receiver's ports before the next test starts another one.
            receiver.Stop();
        }

        /// <summary>
        /// Builds the 41-byte packet: six little-endian floats, 11 button bytes, 6 custom button
        /// bytes; the pressed buttons are given by their byte index after the floats.
        /// </summary>
        internal static byte[] Packet(float[] axes, params int[] pressed)
        {
            // Six floats of four bytes plus 17 button bytes gives 41; BinaryWriter writes floats
            // little-endian. By the asserts below, index 2 reaches button 13 and index 3 button
            // 14.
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
            // Polls every 20 ms and fails the test after 3 s; a condition already true returns at
            // once.
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < 3000, "timed out");
                Thread.Sleep(20);
            }
        }

        internal static int Axis(HID_USAGES axis)
        {
            // A key never written reads as 0, the same as an axis at its minimum.
            vJoy.Axes.TryGetValue((1u, axis), out int value);
            return value;
        }

        internal static bool Button(uint button)
        {
            // Missing keys read false, so a released button and one never touched look alike.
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
            // Steering 1.0 is expected at the top of the 0..32767 range.
            Assert.Equal(32767, Axis(HID_USAGES.HID_USAGE_X));
            Assert.Equal("127.0.0.1", receiver.ConnectedDevice);
        }

        [Fact]
        public void PullModeRequestsPacketFromPhone()
        {
            // Pull mode is expected to send its request to port 8092 on the phone's address, so
            // the test holds that port.
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8092));
            phone.Client.ReceiveTimeout = 3000;
            // A missing or malformed phone address fails and leaves the receiver stopped.
            foreach (string badIp in new[] { null, "phone" })
            {
                Assert.ThrowsAny<Exception>(() => receiver.Start("", true, badIp));
                Assert.False(receiver.IsRunning);
            }
            receiver.Start("", true, "127.0.0.1");

            var pc = new IPEndPoint(IPAddress.Any, 0);
            // The packet is sent back to the endpoint the request came from.
            Assert.Equal("VSTEER|PULL", Encoding.ASCII.GetString(phone.Receive(ref pc)));
            byte[] packet = Packet(new[] { 0f, 1f, 0f, 0f, 0f, 0f }, 3);
            phone.Send(packet, packet.Length, pc);

            WaitFor(() => Button(14));
            Assert.Equal(32767, Axis(HID_USAGES.HID_USAGE_Y));
            Assert.Equal("127.0.0.1", receiver.ConnectedDevice);
        }

        [Fact]
        public void DiscoveryAndHeartbeatAnnounceReceiver()
        {
            // Binding 5554 and 8091 first lets the test catch what the receiver sends there; the
            // timeouts turn a missing message into an exception instead of a hang.
            using var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5554));
            using var heartbeat = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8091));
            discovery.Client.ReceiveTimeout = 3000;
            heartbeat.Client.ReceiveTimeout = 3000;
            // A blank name is expected to be replaced by the machine name in the announcement.
            receiver.Start(" ", false);

            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal($"VSTEER|DISCOVER|NAME={Environment.MachineName}|PORT=8090",
                Encoding.UTF8.GetString(discovery.Receive(ref from)));
            Assert.Equal("VSTEER|ALIVE", Encoding.UTF8.GetString(heartbeat.Receive(ref from)));
        }

        [Fact]
        public void TakenPortFallsBackAndIsAdvertised()
        {
            // Exclusive, since Mono lets two plain UdpClients share a port.
            using var taken = new UdpClient(AddressFamily.InterNetwork) { ExclusiveAddressUse = true };
            // Holding 8090 forces the receiver onto another port, which the announcement must then
            // carry.
            taken.Client.Bind(new IPEndPoint(IPAddress.Any, 8090));
            using var discovery = new UdpClient(new IPEndPoint(IPAddress.Loopback, 5554));
            discovery.Client.ReceiveTimeout = 3000;
            receiver.Start("pc", false);

            Assert.NotEqual(8090, receiver.ActualPort);
            var from = new IPEndPoint(IPAddress.Any, 0);
            Assert.Equal($"VSTEER|DISCOVER|NAME=pc|PORT={receiver.ActualPort}",
                Encoding.UTF8.GetString(discovery.Receive(ref from)));
        }

        [Fact]
        public void PacketMapsToAxesAndButtons()
        {
            receiver.Start("", false);
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var target = new IPEndPoint(IPAddress.Loopback, receiver.ActualPort);

            // Accel axis above the dead zone wins over its button; brake axis inside it leaves the
            // brake button in charge; all other buttons pressed.
            byte[] packet = Packet(new[] { -1f, 0f, 2f, -3f, 0.5f, 0.1f },
                0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16);
            phone.Send(packet, packet.Length, target);
            // Button 6 comes from the last custom byte, so the wait ends once this packet is
            // applied.
            WaitFor(() => Button(6));
            // Steering -1, 0 and 1 give 0, 16383 and 32767; 2 and -3 clamp to the ends; accel 0.5
            // gives 16383 and brake 0.1 inside the dead zone gives 0.
            Assert.Equal(0, Axis(HID_USAGES.HID_USAGE_X));
            Assert.Equal(16383, Axis(HID_USAGES.HID_USAGE_Y));
            Assert.Equal(32767, Axis(HID_USAGES.HID_USAGE_RX));
            Assert.Equal(0, Axis(HID_USAGES.HID_USAGE_RY));
            Assert.Equal(16383, Axis(HID_USAGES.HID_USAGE_Z));
            Assert.Equal(0, Axis(HID_USAGES.HID_USAGE_SL0));
            // Accel button 11 is off because its axis took over, while brake button 12 stays on.
            Assert.False(Button(11));
            Assert.True(Button(12));
            // Bytes 2 to 10 land on buttons 13 to 21 and the six custom bytes on buttons 1 to 6;
            // buttons 7 to 10 get no byte.
            for (uint b = 13; b <= 21; b++) Assert.True(Button(b), $"button {b}");
            for (uint b = 1; b <= 6; b++) Assert.True(Button(b), $"button {b}");
            for (uint b = 7; b <= 10; b++) Assert.False(Button(b), $"button {b}");

            // The other way round, with the brake axis clamped to 1.
            packet = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 5f }, 0, 1);
            phone.Send(packet, packet.Length, target);
            WaitFor(() => !Button(6));
            // Accel 0 leaves Z at 0 and button 11 on; brake 5 clamps to 1, so SL0 reaches 32767
            // and button 12 is held off.
            Assert.Equal(0, Axis(HID_USAGES.HID_USAGE_Z));
            Assert.True(Button(11));
            Assert.Equal(32767, Axis(HID_USAGES.HID_USAGE_SL0));
            Assert.False(Button(12));
            Assert.False(Button(13));
        }

        [Fact]
        public void ShortDatagramIsDropped()
        {
            receiver.Start("", false);
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            var target = new IPEndPoint(IPAddress.Loopback, receiver.ActualPort);
            byte[] packet = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f }, 2);
            // Only 40 of the 41 bytes go out; had they been accepted, button 13 would turn on.
            phone.Send(packet, 40, target);
            packet = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f }, 3);
            phone.Send(packet, packet.Length, target);

            // With button 14 set by the full packet, button 13 still off shows the short datagram
            // was ignored.
            WaitFor(() => Button(14));
            Assert.False(Button(13));
        }

        [Fact]
        public void FirstSenderLocksSessionUntilSilence()
        {
            receiver.Start("", false);
            using var first = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            using var second = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
            var target = new IPEndPoint(IPAddress.Loopback, receiver.ActualPort);
            byte[] horn = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f }, 3);
            byte[] handbrake = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f }, 2);

            first.Send(horn, horn.Length, target);
            WaitFor(() => Button(14));
            second.Send(handbrake, handbrake.Length, target);
            // Gives the receiver time to handle the second packet, which must not take effect
            // while the first sender holds the session.
            Thread.Sleep(300);
            Assert.False(Button(13));
            Assert.Equal("127.0.0.1", receiver.ConnectedDevice);

            // The session has to lapse after silence from the first sender within WaitFor's 3 s.
            WaitFor(() => !receiver.HasConnectedDevice);
            second.Send(handbrake, handbrake.Length, target);
            WaitFor(() => Button(13));
            Assert.Equal("127.0.0.2", receiver.ConnectedDevice);
        }

        [Fact]
        public void SecondStartWhileRunningChangesNothing()
        {
            receiver.Start("", false);
            // This second call, in pull mode, is expected to be ignored: the port stays 8090 and
            // push packets still land.
            receiver.Start("", true, "127.0.0.1");

            Assert.Equal(8090, receiver.ActualPort);
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] packet = Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f }, 3);
            phone.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 8090));
            WaitFor(() => Button(14));
        }
    }
}
