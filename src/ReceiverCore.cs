/*
 * Bridges a phone controller to vJoy device 1 over UDP. Start acquires the device, binds a push
 * listener on port 8090 or, failing that, on a port the system picks, and starts broadcast
 * discovery and heartbeat threads. It then starts either a push thread that waits for datagrams or
 * a pull thread that requests them from a given phone address, plus an inactivity monitor. Both
 * receive paths lock onto the first sender's address, stamp lastPacketTime and pass each datagram
 * to HandleBinaryPacket, which decodes it and drives UpdateVJoy. Every background loop polls
 * isRunning, so Stop ends them by clearing it and closing the sockets.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using vJoyInterfaceWrap;

public class ReceiverCore
{
    private const int PREFERRED_DATA_PORT = 8090;
    private const int DISCOVERY_PORT = 5554;
    private const int HEARTBEAT_PORT = 8091;
    private const int PULL_PORT = 8092;
    private const uint VJOY_ID = 1;

    /// <summary>
    /// Sent unchanged as the whole request datagram on every pull cycle.
    /// </summary>
    private static readonly byte[] PULL_MAGIC =
        Encoding.ASCII.GetBytes("VSTEER|PULL");

    // Networking
    private UdpClient pushUdp;        // for push mode receive
    private UdpClient discoveryUdp;
    private UdpClient heartbeatUdp;
    private UdpClient pullUdp;        // for pull mode request/response
    private IPEndPoint pullEndpoint;  // address to request packets from (configured phone IP)
    /// <summary>
    /// Port the push socket really bound; discovery broadcasts advertise it, so the phone learns it
    /// even when 8090 was taken.
    /// </summary>
    private int actualDataPort;

    // threads
    private Thread receiveThread;
    private Thread pullThread;
    private Thread inactivityThread;

    // runtime
    private bool isRunning;
    private bool usePullMode;
    /// <summary>
    /// Address currently accepted; null means no device. The first datagram sets it, and the
    /// inactivity monitor clears it after silence so another address can take over.
    /// </summary>
    private IPEndPoint lockedEndpoint;
    private DateTime lastPacketTime;
    private string pcName;
    /// <summary>
    /// PullLoop turns this into its sleep time in whole milliseconds, 1000 / pullRateHz, so 240
    /// gives 4 ms.
    /// </summary>
    private int pullRateHz = 240; // default requested rate

    // vJoy
    private vJoy joystick;

    // Public
    public bool IsRunning => isRunning;
    public int ActualPort => actualDataPort;

    public string ConnectedDevice =>
        lockedEndpoint != null ? lockedEndpoint.Address.ToString() : "None";

    public bool HasConnectedDevice => lockedEndpoint != null;

    /// <summary>
    /// Read on every pull cycle, so a change applies while running; zero is rejected because
    /// PullLoop divides by it.
    /// </summary>
    public void SetPullRate(int hz)
    {
        if (hz <= 0) throw new ArgumentException("Pull rate must be > 0");
        pullRateHz = hz;
    }

    public void Start(string pcNameInput, bool enablePullMode, string phoneIp = null)
    {
        // A second Start while running does nothing and leaves the first mode and phone address in
        // place.
        if (isRunning) return;
        usePullMode = enablePullMode;
        // A blank name falls back to the machine name, which is sent in discovery messages.
        pcName = string.IsNullOrWhiteSpace(pcNameInput) ? Environment.MachineName : pcNameInput;
        lockedEndpoint = null;

        // vJoy setup
        joystick = new vJoy();
        if (!joystick.vJoyEnabled()) throw new Exception("vJoy driver not enabled.");
        var status = joystick.GetVJDStatus(VJOY_ID);
        // Acquires only when the device is free or already owned by this process; any other status
        // fails before any socket is opened.
        if (status == VjdStat.VJD_STAT_FREE || status == VjdStat.VJD_STAT_OWN)
        {
            if (!joystick.AcquireVJD(VJOY_ID)) throw new Exception("Failed to acquire vJoy device.");
        }
        else
        {
            throw new Exception($"vJoy device {VJOY_ID} busy or missing.");
        }
        // Set once the device is held, so a vJoy failure leaves the receiver stopped and a later
        // Start runs again.
        isRunning = true;

        // push UDP listener (when pushing, phone sends to PC)
        try { pushUdp = new UdpClient(PREFERRED_DATA_PORT); actualDataPort = PREFERRED_DATA_PORT; }
        catch { pushUdp = new UdpClient(0); actualDataPort = ((IPEndPoint)pushUdp.Client.LocalEndPoint).Port; }

        // Started after the push socket is bound, since the discovery message reports
        // actualDataPort.
        StartLanDiscovery();
        StartHeartbeat();

        if (usePullMode)
        {
            // A missing or malformed phone address stops what was opened above before the error
            // reaches the caller, so a later Start runs again.
            try
            {
                // Thrown inside the try so Stop releases the device and sockets already opened.
                if (string.IsNullOrEmpty(phoneIp)) throw new Exception("Pull mode requires phone IP.");
                StartPullMode(phoneIp);
            }
            catch { Stop(); throw; }
        }
        else
        {
            StartPushMode();
        }

        StartInactivityMonitor();
    }

    public void Stop()
    {
        if (!isRunning) return;
        // Cleared first so each loop leaves at its next isRunning check; closing the sockets below
        // makes blocked Receive calls throw and return.
        isRunning = false;
        lockedEndpoint = null;
        try { pushUdp?.Close(); } catch { }
        try { discoveryUdp?.Close(); } catch { }
        try { heartbeatUdp?.Close(); } catch { }
        try { pullUdp?.Close(); } catch { }
        // Released so other programs can acquire the device while the receiver is stopped.
        joystick.RelinquishVJD(VJOY_ID);
        pushUdp = null;
        pullUdp = null;
    }

    // ---------------- PUSH MODE ----------------

    private void StartPushMode()
    {
        receiveThread = new Thread(ReceiveLoop) { IsBackground = true };
        receiveThread.Start();
        Console.WriteLine("[MODE] Push mode enabled");
    }

    private void ReceiveLoop()
    {
        // Receive overwrites this with each datagram's sender.
        var remote = new IPEndPoint(IPAddress.Any, actualDataPort);
        while (isRunning)
        {
            byte[] data;
            try
            {
                // Throws once Stop closes the socket, which ends this loop.
                data = pushUdp.Receive(ref remote); // blocks
            }
            catch { break; }
            // Only the address is compared, so the locked phone may send from any port; datagrams
            // from other addresses are dropped without touching lastPacketTime.
            if (lockedEndpoint == null) lockedEndpoint = remote;
            else if (!remote.Address.Equals(lockedEndpoint.Address)) continue;
            lastPacketTime = DateTime.UtcNow;
            HandleBinaryPacket(data);
        }
    }

    // ---------------- PULL MODE ----------------

    private void StartPullMode(string phoneIp)
    {
        pullEndpoint = new IPEndPoint(IPAddress.Parse(phoneIp), PULL_PORT);
        pullUdp = new UdpClient();
        // Without a timeout a lost reply would block Receive forever; after 1 second it throws, is
        // swallowed, and the next request goes out.
        pullUdp.Client.ReceiveTimeout = 1000;

        pullThread = new Thread(PullLoop) { IsBackground = true };
        pullThread.Start();

        Console.WriteLine("[MODE] Compatible (Pull) mode enabled");
    }

    private void PullLoop()
    {
        IPEndPoint resp = null;

        while (isRunning)
        {
            // Recomputed each pass so SetPullRate applies at once; Max keeps it at least 1 ms, so
            // 2000 Hz also sleeps 1 ms. The sleep comes on top of the round trip, so real requests
            // run slower than the rate.
            int interval = Math.Max(1, 1000 / pullRateHz);

            try
            {
                // Request only
                pullUdp.Send(PULL_MAGIC, PULL_MAGIC.Length, pullEndpoint);

                // Receive response
                byte[] data = pullUdp.Receive(ref resp);

                // Same address lock as push mode; continue here also skips the Sleep below, so the
                // next request goes out at once.
                if (lockedEndpoint == null)
                    lockedEndpoint = resp;
                else if (!resp.Address.Equals(lockedEndpoint.Address))
                    continue;

                lastPacketTime = DateTime.UtcNow;
                HandleBinaryPacket(data);
            }
            catch
            {
                // ignore timeouts
            }

            Thread.Sleep(interval);
        }
    }

    // ---------------- PACKET HANDLER ----------------

    private void HandleBinaryPacket(byte[] data)
    {
        // 6 floats, 11 button bytes, 6 custom button bytes
        const int packetSize = 6 * sizeof(float) + 11 + 6;
        // Size is 24 + 11 + 6 = 41 bytes; shorter datagrams are dropped and bytes past 41 are
        // ignored.
        if (data == null || data.Length < packetSize) return;

        using var ms = new System.IO.MemoryStream(data);
        using var br = new System.IO.BinaryReader(ms);

        // BinaryReader reads each float as 4 little-endian bytes, in this fixed order.
        float steer = br.ReadSingle();
        float axisY = br.ReadSingle();
        float lookX = br.ReadSingle();
        float lookY = br.ReadSingle();
        float accelAxis = br.ReadSingle();
        float brakeAxis = br.ReadSingle();

        // Each byte counts as pressed only when it equals exactly 1, as tested in UpdateVJoy.
        int accelBtn = br.ReadByte();
        int brakeBtn = br.ReadByte();
        int handbrake = br.ReadByte();
        int horn = br.ReadByte();
        int camera = br.ReadByte();
        int dpadLeft = br.ReadByte();
        int dpadRight = br.ReadByte();
        int menu = br.ReadByte();
        int enter = br.ReadByte();
        int map = br.ReadByte();
        int nitro = br.ReadByte();

        int[] customBtns = new int[6];
        for (int i = 0; i < 6; i++) customBtns[i] = br.ReadByte();

        UpdateVJoy(steer, axisY, lookX, lookY, accelBtn, brakeBtn,
            accelAxis, brakeAxis, handbrake, horn, camera,
            dpadLeft, dpadRight, menu, enter, map, nitro, customBtns);
    }

    // ---------------- DISCOVERY & HEARTBEAT ----------------

    private void StartLanDiscovery()
    {
        discoveryUdp = new UdpClient { EnableBroadcast = true };
        new Thread(() =>
        {
            var broadcast = new IPEndPoint(GetBroadcastAddress(), DISCOVERY_PORT);
            while (isRunning)
            {
                try
                {
                    // Rebuilt each second so the current name and port go out in each broadcast.
                    string msg = $"VSTEER|DISCOVER|NAME={pcName}|PORT={actualDataPort}";
                    byte[] data = Encoding.UTF8.GetBytes(msg);
                    discoveryUdp.Send(data, data.Length, broadcast);
                    Thread.Sleep(1000);
                }
                catch { }
            }
        })
        { IsBackground = true }.Start();
    }

    private void StartHeartbeat()
    {
        heartbeatUdp = new UdpClient { EnableBroadcast = true };
        new Thread(() =>
        {
            var broadcast = new IPEndPoint(GetBroadcastAddress(), HEARTBEAT_PORT);
            while (isRunning)
            {
                try
                {
                    // Carries no name or port, only a fixed alive marker on its own port.
                    byte[] data = Encoding.UTF8.GetBytes("VSTEER|ALIVE");
                    heartbeatUdp.Send(data, data.Length, broadcast);
                    Thread.Sleep(1000);
                }
                catch { }
            }
        })
        { IsBackground = true }.Start();
    }

    /// <summary>
    /// Discovery and heartbeat go to the address in the VSTEER_BROADCAST environment variable, or
    /// to the broadcast address when it is unset.
    /// </summary>
    private static IPAddress GetBroadcastAddress()
    {
        string address = Environment.GetEnvironmentVariable("VSTEER_BROADCAST");
        return string.IsNullOrEmpty(address) ? IPAddress.Broadcast : IPAddress.Parse(address);
    }

    // ---------------- INACTIVITY MONITOR ----------------

    private void StartInactivityMonitor()
    {
        inactivityThread = new Thread(() =>
        {
            while (isRunning)
            {
                if (lockedEndpoint != null)
                {
                    // Checked every 500 ms, so the lock is released between 2 and 2.5 seconds
                    // after the last accepted datagram.
                    if ((DateTime.UtcNow - lastPacketTime).TotalSeconds > 2.0)
                    {
                        lockedEndpoint = null;
                    }
                }
                Thread.Sleep(500);
            }
        })
        { IsBackground = true };
        inactivityThread.Start();
    }

    // ---------------- VJOY UPDATE ----------------

    private void UpdateVJoy(
        float steer, float axisY,
        float lookX, float lookY,
        int accelBtn, int brakeBtn,
        float accelAxis, float brakeAxis,
        int handbrake, int horn,
        int cameraBtn, int dpadL, int dpadR,
        int menuBtn, int enter, int mapBtn,
        int nitro, int[] customBtns)
    {
        // map normalized -1..1 to vJoy axis 0..32767
        joystick.SetAxis(ToVJoyAxis(steer), VJOY_ID, HID_USAGES.HID_USAGE_X);
        joystick.SetAxis(ToVJoyAxis(axisY), VJOY_ID, HID_USAGES.HID_USAGE_Y);
        joystick.SetAxis(ToVJoyAxis(lookX), VJOY_ID, HID_USAGES.HID_USAGE_RX);
        joystick.SetAxis(ToVJoyAxis(lookY), VJOY_ID, HID_USAGES.HID_USAGE_RY);

        // accel/brake axes (0..1 normalized)
        if (accelAxis > 0.1f)
        {
            // Above the 0.1 dead zone the analog value drives Z and button 11 is held released; at
            // or below it Z is 0 and button 11 follows accelBtn, so the two accelerator inputs
            // never act together.
            joystick.SetAxis(ToVJoyAxis01(accelAxis), VJOY_ID, HID_USAGES.HID_USAGE_Z);
            joystick.SetBtn(false, VJOY_ID, 11); // Accel legacy disabled
        }
        else
        {
            joystick.SetAxis(0, VJOY_ID, HID_USAGES.HID_USAGE_Z);
            joystick.SetBtn(accelBtn == 1, VJOY_ID, 11);
        }

        if (brakeAxis > 0.1f)
        {
            // Same rule as the accelerator, using slider 0 and button 12.
            joystick.SetAxis(ToVJoyAxis01(brakeAxis), VJOY_ID, HID_USAGES.HID_USAGE_SL0);
            joystick.SetBtn(false, VJOY_ID, 12); // Brake legacy disabled
        }
        else
        {
            joystick.SetAxis(0, VJOY_ID, HID_USAGES.HID_USAGE_SL0);
            joystick.SetBtn(brakeBtn == 1, VJOY_ID, 12);
        }

        // button mapping: 13..21
        joystick.SetBtn(handbrake == 1, VJOY_ID, 13);
        joystick.SetBtn(horn == 1, VJOY_ID, 14);
        joystick.SetBtn(cameraBtn == 1, VJOY_ID, 15);
        joystick.SetBtn(dpadL == 1, VJOY_ID, 16);
        joystick.SetBtn(dpadR == 1, VJOY_ID, 17);
        joystick.SetBtn(menuBtn == 1, VJOY_ID, 18);
        joystick.SetBtn(enter == 1, VJOY_ID, 19);
        joystick.SetBtn(mapBtn == 1, VJOY_ID, 20);
        joystick.SetBtn(nitro == 1, VJOY_ID, 21);

        // custom buttons starting at 1..6
        for (uint i = 0; i < 6; i++)
        {
            // Custom buttons take 1 to 6 and the fixed buttons take 11 to 21, so this method never
            // sets 7 to 10.
            joystick.SetBtn(customBtns[i] == 1, VJOY_ID, i + 1);
        }
    }

    private static int ToVJoyAxis(float v)
    {
        // Clamping keeps out-of-range input at the ends of the axis.
        v = Math.Max(-1f, Math.Min(1f, v));
        // Maps -1 to 0, 0 to 16383 (16383.5 truncated) and 1 to 32767.
        return (int)((v * 0.5f + 0.5f) * 32767);
    }

    private static int ToVJoyAxis01(float v)
    {
        // Clamps to 0..1 then scales, so 0.5 gives 16383 and negative input gives 0.
        v = Math.Max(0f, Math.Min(1f, v));
        return (int)(v * 32767);
    }
}
