/*
 * Drives a single ReceiverCore from a Windows Forms window and mirrors its state in labels. The
 * Start button toggles the receiver, reading the PC name, the compatible-mode checkbox and the
 * phone IP on start and locking those inputs while it runs. A 500 ms timer keeps the device and
 * status labels current while the receiver runs. In compatible mode the pull rate box is checked,
 * clamped to 1–1000 and handed to the receiver when focus leaves it.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace VirtualSteering.Receiver
{
    public class MainForm : Form
    {
        /// <summary>
        /// One receiver instance serves the whole life of the form; every Start and Stop call goes
        /// to it.
        /// </summary>
        private ReceiverCore receiver = new ReceiverCore();

        public MainForm()
        {
            InitializeComponent();

            // Set after InitializeComponent, so it replaces the designer's 682x460 client size.
            this.ClientSize = new Size(600, 400);

            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;

            txtPcName.Text = Environment.MachineName;

            txtPullRateHz.Text = "240";
            // The designer leaves the checkbox unchecked, so the pull rate box starts disabled,
            // like the phone IP box.
            txtPullRateHz.Enabled = chkCompatibleMode.Checked;
            txtPullRateHz.KeyDown += txtPullRateHz_KeyDown;

            UpdateUiStopped();
        }

        private string GetLocalIPv4()
        {
            // Returns the first IPv4 address in the order the host lookup lists them and skips
            // IPv6 entries.
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }

            // Reached when the host has no IPv4 address; the IP label then reads "IP: Unknown".
            return "Unknown";
        }
        private void btnStart_Click(object? sender, EventArgs e)
        {
            try
            {
                if (!receiver.IsRunning)
                {
                    bool compatible = chkCompatibleMode.Checked;
                    string phoneIp = txtPhoneIp.Text.Trim();

                    // The phone IP is needed only in compatible mode, so a blank box blocks Start
                    // only then.
                    if (compatible && string.IsNullOrEmpty(phoneIp))
                    {
                        MessageBox.Show(
                            "Phone IP is required for Compatible Connection mode.",
                            "Missing Phone IP",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Outside compatible mode null is passed, even if the IP box holds text.
                    receiver.Start(
                        txtPcName.Text,
                        compatible,
                        compatible ? phoneIp : null);

                    UpdateUiRunning();
                    RefreshConnectedDevice();
                }
                else
                {
                    receiver.Stop();
                    UpdateUiStopped();
                    RefreshConnectedDevice();
                }
            }
            catch (Exception ex)
            {
                // An exception from either Start or Stop lands here, and the UI is put back in its
                // stopped layout in both cases.
                MessageBox.Show(ex.Message, "Receiver Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                UpdateUiStopped();
            }
        }

        private void UpdateUiRunning()
        {
            btnStart.Text = "Stop";
            lblStatus.Text = receiver.HasConnectedDevice
                ? "Status: Connected"
                : "Status: Waiting for device";

            // The port is read after Start, so the label shows the port the receiver reports.
            lblPort.Text = $"Port: {receiver.ActualPort}";

            // This runs a DNS lookup on the UI thread each time the running layout is shown.
            lblIp.Text = "IP: " + GetLocalIPv4();
            lblDevice.Text = "Connected: " + receiver.ConnectedDevice;

            // These inputs only feed Start, so they are locked while running. The pull rate box is
            // not locked and can still send new rates through its Leave handler.
            txtPcName.Enabled = false;
            chkCompatibleMode.Enabled = false;
            txtPhoneIp.Enabled = false;
            lblHint.Visible = true;
        }

        private void UpdateUiStopped()
        {
            btnStart.Text = "Start";
            lblStatus.Text = "Status: Stopped";
            lblPort.Text = "Port: -";
            lblIp.Text = "IP: -";
            lblDevice.Text = "Connected: None";

            txtPcName.Enabled = true;
            chkCompatibleMode.Enabled = true;
            txtPhoneIp.Enabled = chkCompatibleMode.Checked;
            lblHint.Visible = false;
        }

        private void RefreshConnectedDevice()
        {
            if (receiver.IsRunning)
            {
                lblDevice.Text = "Connected: " + receiver.ConnectedDevice;
            }
        }

        /// <summary>
        /// The designer enables the timer at creation, so it ticks even when stopped. The early
        /// return leaves the stopped labels untouched.
        /// </summary>
        private void uiTimer_Tick(object? sender, EventArgs e)
        {
            if (!receiver.IsRunning)
                return;

            lblDevice.Text = "Connected: " + receiver.ConnectedDevice;
            lblStatus.Text = receiver.HasConnectedDevice
                ? "Status: Connected"
                : "Status: Waiting for device";
        }

        /// <summary>
        /// The checkbox is disabled while running, so this only fires while the receiver is
        /// stopped.
        /// </summary>
        private void chkCompatibleMode_CheckedChanged(object? sender, EventArgs e)
        {
            bool compatible = chkCompatibleMode.Checked;
            txtPhoneIp.Enabled = compatible;
            txtPullRateHz.Enabled = compatible;

        }

        private void txtPullRateHz_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Enter moves focus to Start, and leaving the box runs its check once; the check is
                // called here only if focus could not move. The key press itself is suppressed.
                if (!btnStart.Focus()) txtPullRateHz_Leave(sender, EventArgs.Empty);
                e.SuppressKeyPress = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Stop runs on every close, before the base handler, whether or not the receiver was
            // started.
            receiver.Stop();
            base.OnFormClosing(e);
        }

        private void txtPullRateHz_Leave(object? sender, EventArgs e)
        {
            // Outside compatible mode the box is disabled and nothing is checked or sent.
            if (!chkCompatibleMode.Checked)
                return;

            if (!int.TryParse(txtPullRateHz.Text.Trim(), out int value))
            {
                MessageBox.Show(
                    "Please enter a valid number for Pull Input Rate.",
                    "Invalid Input",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // For input such as "abc" the box resets to 240 and SetPullRate is not called.
                txtPullRateHz.Text = "240";
                return;
            }

            // Clamp to safe range
            if (value < 1)
                value = 1;
            else if (value > 1000)
                value = 1000;

            // Out-of-range values are written back clamped, so the box shows the value actually
            // sent: "5000" becomes 1000, and "0" or "-3" becomes 1.
            txtPullRateHz.Text = value.ToString();

            try
            {
                // Called whether or not the receiver is running. If it throws, the box keeps the
                // clamped value.
                receiver.SetPullRate(value);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Pull Rate Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void lblPullRateHint_Click(object? sender, EventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                // The container owns the UI timer and the phone IP tooltip, so disposing it
                // releases both.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            lblPcName = new Label();
            txtPcName = new TextBox();
            lblPort = new Label();
            lblStatus = new Label();
            btnStart = new Button();
            lblDevice = new Label();
            uiTimer = new System.Windows.Forms.Timer(components);
            lblHint = new Label();
            lblIp = new Label();
            chkCompatibleMode = new CheckBox();
            txtPhoneIp = new TextBox();
            lblInputHz = new Label();
            txtPullRateHz = new TextBox();
            lblPullRateRange = new Label();
            lblPullRateHint = new Label();
            SuspendLayout();
            // 
            // lblPcName
            // 
            lblPcName.AutoSize = true;
            lblPcName.Location = new Point(40, 20);
            lblPcName.Name = "lblPcName";
            lblPcName.Size = new Size(70, 20);
            lblPcName.TabIndex = 0;
            lblPcName.Text = "PC Name";
            // 
            // txtPcName
            // 
            txtPcName.Location = new Point(40, 43);
            txtPcName.Name = "txtPcName";
            txtPcName.Size = new Size(244, 27);
            txtPcName.TabIndex = 1;
            // 
            // lblPort
            // 
            lblPort.AutoSize = true;
            lblPort.Location = new Point(40, 82);
            lblPort.Name = "lblPort";
            lblPort.Size = new Size(48, 20);
            lblPort.TabIndex = 2;
            lblPort.Text = "Port: -";
            // 
            // lblStatus
            // 
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(40, 145);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(113, 20);
            lblStatus.TabIndex = 0;
            lblStatus.Text = "Status: Stopped";
            // 
            // btnStart
            // 
            btnStart.AutoSize = true;
            btnStart.Location = new Point(40, 321);
            btnStart.Name = "btnStart";
            btnStart.Size = new Size(94, 29);
            btnStart.TabIndex = 3;
            btnStart.Text = "Start";
            btnStart.UseVisualStyleBackColor = true;
            btnStart.Click += btnStart_Click;
            // 
            // lblDevice
            // 
            lblDevice.AutoSize = true;
            lblDevice.Location = new Point(40, 178);
            lblDevice.Name = "lblDevice";
            lblDevice.Size = new Size(123, 20);
            lblDevice.TabIndex = 4;
            lblDevice.Text = "Connected: None";
            // 
            // uiTimer
            // 
            uiTimer.Enabled = true;
            uiTimer.Interval = 500;
            uiTimer.Tick += uiTimer_Tick;
            // 
            // lblHint
            // 
            lblHint.AutoSize = true;
            lblHint.Font = new Font("Segoe UI", 7F);
            lblHint.ForeColor = Color.Red;
            lblHint.Location = new Point(40, 353);
            lblHint.Name = "lblHint";
            lblHint.Size = new Size(241, 30);
            lblHint.TabIndex = 5;
            lblHint.Text = "Restart receiver to connect a different device\r\nor after restarting the phone app.";
            // 
            // lblIp
            // 
            lblIp.AutoSize = true;
            lblIp.Location = new Point(40, 112);
            lblIp.Name = "lblIp";
            lblIp.Size = new Size(34, 20);
            lblIp.TabIndex = 6;
            lblIp.Text = "IP: -";
            // 
            // chkCompatibleMode
            // 
            chkCompatibleMode.AutoSize = true;
            chkCompatibleMode.Location = new Point(40, 211);
            chkCompatibleMode.Name = "chkCompatibleMode";
            chkCompatibleMode.Size = new Size(343, 24);
            chkCompatibleMode.TabIndex = 7;
            chkCompatibleMode.Text = "Compatible Connection (Restricted / NAT WiFi)";
            chkCompatibleMode.UseVisualStyleBackColor = true;
            chkCompatibleMode.CheckedChanged += chkCompatibleMode_CheckedChanged;
            // 
            // txtPhoneIp
            // 
            txtPhoneIp.Enabled = false;
            txtPhoneIp.Location = new Point(40, 241);
            txtPhoneIp.Name = "txtPhoneIp";
            new ToolTip(components).SetToolTip(txtPhoneIp, "Phone IP (e.g. 192.168.43.1)");
            txtPhoneIp.Size = new Size(201, 27);
            txtPhoneIp.TabIndex = 8;
            // 
            // lblInputHz
            // 
            lblInputHz.AutoSize = true;
            lblInputHz.Location = new Point(40, 278);
            lblInputHz.Name = "lblInputHz";
            lblInputHz.Size = new Size(137, 20);
            lblInputHz.TabIndex = 9;
            lblInputHz.Text = "Pull Input Rate (Hz)";
            // 
            // txtPullRateHz
            // 
            txtPullRateHz.Location = new Point(183, 275);
            txtPullRateHz.Name = "txtPullRateHz";
            txtPullRateHz.Size = new Size(58, 27);
            txtPullRateHz.TabIndex = 10;
            txtPullRateHz.Leave += txtPullRateHz_Leave;
            // 
            // lblPullRateRange
            // 
            lblPullRateRange.AutoSize = true;
            lblPullRateRange.ForeColor = Color.DimGray;
            lblPullRateRange.Location = new Point(247, 278);
            lblPullRateRange.Name = "lblPullRateRange";
            lblPullRateRange.Size = new Size(130, 20);
            lblPullRateRange.TabIndex = 11;
            lblPullRateRange.Text = "Range: 1 - 1000Hz";
            // 
            // lblPullRateHint
            // 
            lblPullRateHint.AutoSize = true;
            lblPullRateHint.Font = new Font("Segoe UI", 7F);
            lblPullRateHint.ForeColor = Color.Red;
            lblPullRateHint.Location = new Point(40, 298);
            lblPullRateHint.Name = "lblPullRateHint";
            lblPullRateHint.Size = new Size(216, 15);
            lblPullRateHint.TabIndex = 12;
            lblPullRateHint.Text = "Higher = smoother, more battery usage";
            lblPullRateHint.Click += lblPullRateHint_Click;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(682, 460);
            Controls.Add(lblPullRateHint);
            Controls.Add(lblPullRateRange);
            Controls.Add(txtPullRateHz);
            Controls.Add(lblInputHz);
            Controls.Add(txtPhoneIp);
            Controls.Add(chkCompatibleMode);
            Controls.Add(lblIp);
            Controls.Add(lblHint);
            Controls.Add(lblDevice);
            Controls.Add(btnStart);
            Controls.Add(lblStatus);
            Controls.Add(lblPort);
            Controls.Add(txtPcName);
            Controls.Add(lblPcName);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            Text = "Virtual Steering Receiver";
            ResumeLayout(false);
            PerformLayout();
        }

        private Label lblPcName;
        private TextBox txtPcName;
        private Label lblPort;
        private Label lblStatus;
        private Button btnStart;
        private Label lblDevice;
        private System.Windows.Forms.Timer uiTimer;
        private System.ComponentModel.IContainer components;

        private Label lblHint;
        private Label lblIp;
        private CheckBox chkCompatibleMode;
        private TextBox txtPhoneIp;
        private Label lblInputHz;
        private TextBox txtPullRateHz;
        private Label lblPullRateRange;
        private Label lblPullRateHint;

        #endregion
    }
}
