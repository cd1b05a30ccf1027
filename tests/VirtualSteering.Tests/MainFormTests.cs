/*
 * Opens a real MainForm for each test, finds its controls by name, and checks how the fields,
 * labels and button react to the checkbox, to Start and Stop, and to a packet sent over loopback.
 * The packet builder and the polling helper come from ReceiverCoreTests. Dispose closes the
 * window.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using VirtualSteering.Receiver;
using Xunit;

namespace VirtualSteering.Tests
{
    /// <summary>
    /// Drives the window as a user would; needs a display (xvfb-run).
    /// </summary>
    public class MainFormTests : IDisposable
    {
        private readonly MainForm form;

        public MainFormTests()
        {
            Environment.SetEnvironmentVariable("VSTEER_BROADCAST", "127.0.0.1");
            form = new MainForm();
            form.Show();
        }

        public void Dispose()
        {
            form.Close();
        }

        /// <summary>
        /// Looks only at the form's direct children; an unknown name yields null, so the failure
        /// surfaces at first use rather than here.
        /// </summary>
        private T Find<T>(string name) where T : Control
        {
            return (T)form.Controls[name];
        }

        [Fact]
        public void StartAndStopSwitchLayout()
        {
            var start = Find<Button>("btnStart");
            var compatible = Find<CheckBox>("chkCompatibleMode");
            var phoneIp = Find<TextBox>("txtPhoneIp");
            var rate = Find<TextBox>("txtPullRateHz");

            // Only compatible mode enables the phone address and pull-rate fields.
            compatible.Checked = true;
            Assert.True(phoneIp.Enabled);
            Assert.True(rate.Enabled);
            compatible.Checked = false;
            Assert.False(phoneIp.Enabled);
            Assert.False(rate.Enabled);

            start.PerformClick();
            Assert.Equal("Stop", start.Text);
            Assert.Equal("Port: 8090", Find<Label>("lblPort").Text);
            Assert.Equal("Status: Waiting for device", Find<Label>("lblStatus").Text);
            Assert.False(Find<TextBox>("txtPcName").Enabled);
            Assert.False(compatible.Enabled);
            Assert.False(phoneIp.Enabled);

            // A packet from the phone shows up once the UI timer ticks.
            using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            byte[] packet = ReceiverCoreTests.Packet(new[] { 0f, 0f, 0f, 0f, 0f, 0f });
            phone.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 8090));
            // The status label changes only when the form's timer runs, so each poll pumps the
            // message loop first; without DoEvents the label would never update on this thread.
            ReceiverCoreTests.WaitFor(() =>
            {
                Application.DoEvents();
                return Find<Label>("lblStatus").Text == "Status: Connected";
            });
            Assert.Equal("Connected: 127.0.0.1", Find<Label>("lblDevice").Text);

            // Stopping must undo the start layout and clear the port label.
            start.PerformClick();
            Assert.Equal("Start", start.Text);
            Assert.Equal("Status: Stopped", Find<Label>("lblStatus").Text);
            Assert.Equal("Port: -", Find<Label>("lblPort").Text);
            Assert.True(Find<TextBox>("txtPcName").Enabled);
            Assert.True(compatible.Enabled);
        }

        [Fact]
        public void PullRateIsRefusedOutOfRange()
        {
            var receiver = new ReceiverCore();
            // The core refuses zero and negative rates on its own, apart from the text box.
            Assert.Throws<ArgumentException>(() => receiver.SetPullRate(0));
            Assert.Throws<ArgumentException>(() => receiver.SetPullRate(-5));

            var rate = Find<TextBox>("txtPullRateHz");
            Find<CheckBox>("chkCompatibleMode").Checked = true;
            // The form must be active for the focus moves below to reach the text box.
            form.Activate();
            foreach (var (typed, shown) in new[] { ("5000", "1000"), ("0", "1") })
            {
                rate.Focus();
                // Typing alone keeps the raw text; moving focus away and pumping events clamps it,
                // so 5000 becomes 1000 and 0 becomes 1.
                rate.Text = typed;
                Find<Button>("btnStart").Focus();
                Application.DoEvents();
                Assert.Equal(shown, rate.Text);
            }
        }
    }
}
