using InternetMouse.Protocol;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace InternetMouse.Core.Network;

/// <summary>
/// Minimal mDNS-style announcement for LAN discovery (_internetmouse._tcp.local).
/// Sends periodic announcements to the mDNS multicast group on UDP 5353 for easier phone setup.
/// </summary>
public sealed class MdnsAdvertiser : IDisposable
{
    public const string ServiceType = "_internetmouse._tcp.local";

    private readonly int _port;
    private readonly string _deviceId;
    private readonly string _fingerprint;
    private readonly string _pcName;
    private readonly ILogger? _logger;
    private readonly IPEndPoint _target;
    private UdpClient? _udp;
    private Timer? _timer;
    private bool _running;

    /// <param name="target">Where announcements go; the mDNS group and port unless given.</param>
    public MdnsAdvertiser(int port, string deviceId, string fingerprint, string pcName, ILogger? logger = null,
        IPEndPoint? target = null)
    {
        _port = port;
        _deviceId = deviceId;
        _fingerprint = fingerprint;
        _pcName = pcName;
        _logger = logger;
        _target = target ?? new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
    }

    public void Start()
    {
        if (_running)
            return;

        _udp = new UdpClient { EnableBroadcast = true };
        _running = true;
        _timer = new Timer(Advertise, null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
        _logger?.LogInformation("mDNS advertiser started for {Service}", ServiceType);
    }

    public void Stop()
    {
        _running = false;
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);
        _udp?.Close();
    }

    private void Advertise(object? state)
    {
        if (!_running || _udp is null)
            return;

        try
        {
            string hostname = _pcName.Replace(' ', '-') + ".local";
            string txt = $"id={_deviceId}&fp={_fingerprint}&pv={ProtocolVersion.Current}&port={_port}";
            byte[] packet = BuildSimpleAnnouncement(hostname, txt);
            _udp.Send(packet, packet.Length, _target);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "mDNS advertise failed");
        }
    }

    /// <summary>Simplified mDNS packet (PTR + SRV + TXT).</summary>
    private byte[] BuildSimpleAnnouncement(string hostname, string txtRecord)
    {
        using var ms = new MemoryStream();
        string instance = hostname + "." + ServiceType;

        // DNS header (12 bytes): response flags, no question, 3 answers (PTR, SRV, TXT)
        ms.Write(new byte[] { 0, 0, 0x84, 0, 0, 0, 0, 3, 0, 0, 0, 0 }, 0, 12);

        WriteDnsName(ms, ServiceType);
        ms.Write(new byte[] { 0, 0x0C, 0, 1 }, 0, 4); // PTR, IN
        ms.Write(new byte[] { 0, 0, 0, 120 }, 0, 4);  // TTL
        ms.Write(new byte[] { 0, (byte)DnsNameLength(instance) }, 0, 2); // rdlength

        WriteDnsName(ms, instance); // PTR rdata: the instance
        WriteDnsName(ms, instance); // SRV owner: the same instance
        ms.Write(new byte[] { 0, 0x21, 0, 1 }, 0, 4); // SRV
        ms.Write(new byte[] { 0, 0, 0, 120 }, 0, 4);

        // Minimal SRV rdata: priority 0, weight 0, port, target
        ms.Write(new byte[] { 0, (byte)(6 + DnsNameLength(hostname)) }, 0, 2);
        ms.Write(new byte[4], 0, 4); // priority+weight
        ms.WriteByte((byte)(_port >> 8));
        ms.WriteByte((byte)_port);
        WriteDnsName(ms, hostname);

        // TXT record: device id, fingerprint, protocol version and port
        byte[] txt = Encoding.UTF8.GetBytes(txtRecord);
        WriteDnsName(ms, instance);
        ms.Write(new byte[] { 0, 0x10, 0, 1, 0, 0, 0, 120, 0, (byte)(txt.Length + 1), (byte)txt.Length }, 0, 11);
        ms.Write(txt, 0, txt.Length);

        return ms.ToArray();
    }

    private static int DnsNameLength(string name) => Encoding.UTF8.GetByteCount(name) + 2;

    private static void WriteDnsName(MemoryStream ms, string name)
    {
        foreach (string label in name.Split('.'))
        {
            byte[] labelBytes = Encoding.UTF8.GetBytes(label);
            ms.WriteByte((byte)labelBytes.Length);
            ms.Write(labelBytes, 0, labelBytes.Length);
        }

        ms.WriteByte(0);
    }

    public void Dispose()
    {
        Stop();
        _timer?.Dispose();
        _udp?.Dispose();
    }
}
