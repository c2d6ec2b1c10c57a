using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Osmium.Core.Services;

public sealed class WakeOnLanSendResult
{
    public int PacketsSent { get; init; }
}

/// <summary>
/// Reads this PC's wake-capable adapters and sends Wake-on-LAN magic packets.
/// </summary>
public static partial class WakeOnLanService
{
    /// <summary>Windows network adapter device class; each adapter's driver settings live below it.</summary>
    private const string NetAdapterClassKey =
        @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";

    /// <summary>
    /// Lists the Ethernet and Wi-Fi adapters that are up, have a hardware address and an IPv4
    /// address. Adapters with a gateway come first, Ethernet before Wi-Fi.
    /// </summary>
    public static LocalPowerProfile CollectLocalPowerProfile(bool allowRemotePower)
    {
        var adapters = new List<(NetworkInterface Nic, string Mac, bool HasGateway)>();
        var broadcasts = new List<string>();
        foreach (var nic in GetWakeAdapters())
        {
            IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch (NetworkInformationException)
            {
                continue;
            }

            bool hasIpv4 = false;
            foreach (var ua in props.UnicastAddresses)
            {
                // Only non-loopback IPv4 addresses count toward hasIpv4 and broadcasts.
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(ua.Address))
                    continue;
                hasIpv4 = true;
                // Directed broadcast: the host bits of the address all set. 192.168.1.20/24 gives
                // 192.168.1.255.
                if (ua.IPv4Mask is { } mask && !mask.Equals(IPAddress.Any))
                {
                    byte[] ip = ua.Address.GetAddressBytes();
                    byte[] m = mask.GetAddressBytes();
                    var b = new byte[4];
                    for (int i = 0; i < 4; i++)
                        b[i] = (byte)(ip[i] | ~m[i]);
                    string bcast = new IPAddress(b).ToString();
                    // Adapters on the same subnet yield one entry.
                    if (!broadcasts.Contains(bcast))
                        broadcasts.Add(bcast);
                }
            }
            if (!hasIpv4)
                continue;

            bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                               && !g.Address.Equals(IPAddress.Any));
            adapters.Add((nic, FormatMac(nic.GetPhysicalAddress().GetAddressBytes()), hasGateway));
        }

        // true sorts first under OrderByDescending and false first under ThenBy, so gateway
        // adapters lead and Ethernet precedes Wi-Fi. Ties keep enumeration order.
        var ordered = adapters
            .OrderByDescending(a => a.HasGateway)
            .ThenBy(a => a.Nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            .ToList();
        // Keeps the preferred order; a MAC shared by two adapters is listed once.
        var macs = ordered.Select(a => a.Mac).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Reflects only the first, most preferred adapter.
        bool wolReady = ordered.Count > 0 && IsMagicPacketWakeEnabled(ordered[0].Nic.Id);

        return new LocalPowerProfile
        {
            AllowRemotePower = allowRemotePower,
            MacAddresses = macs,
            BroadcastAddresses = broadcasts,
            WolReady = wolReady,
            AdapterSummary = string.Join("; ", ordered.Select(a => $"{a.Nic.Description} ({a.Mac})")),
        };
    }

    /// <summary>
    /// Sends a magic packet (6 x 0xFF, then the MAC 16 times) for every MAC to every broadcast
    /// address and the limited broadcast, on every port, repeat times 100 ms apart. Unparsable
    /// MACs and addresses are skipped.
    /// </summary>
    public static async Task<WakeOnLanSendResult> SendMagicPacketsAsync(
        IEnumerable<string> macs,
        IEnumerable<string> broadcasts,
        int[] ports,
        int repeat,
        CancellationToken ct)
    {
        var packets = new List<byte[]>();
        foreach (var mac in macs ?? Enumerable.Empty<string>())
        {
            if (TryParseMac(mac, out byte[] bytes))
                packets.Add(BuildMagicPacket(bytes));
        }

        // The limited broadcast is always the first target; subnet broadcasts follow without
        // duplicates.
        var targets = new List<IPAddress> { IPAddress.Broadcast };
        foreach (var s in broadcasts ?? Enumerable.Empty<string>())
        {
            // Non-IPv4 addresses are skipped, since the socket is IPv4.
            if (IPAddress.TryParse(s?.Trim(), out var addr)
                && addr.AddressFamily == AddressFamily.InterNetwork
                && !targets.Contains(addr))
                targets.Add(addr);
        }

        int sent = 0;
        // With nothing to send, returns 0 without opening a socket.
        if (packets.Count == 0 || ports is null || ports.Length == 0)
            return new WakeOnLanSendResult { PacketsSent = 0 };

        using var udp = new UdpClient(AddressFamily.InterNetwork) { EnableBroadcast = true };
        // A repeat of 0 or less still sends one round. Sends = rounds × packets × targets × ports:
        // 2 MACs, 3 targets, 2 ports and repeat 3 give 36.
        for (int round = 0; round < Math.Max(1, repeat); round++)
        {
            if (round > 0)
                await Task.Delay(100, ct);
            foreach (var packet in packets)
            {
                foreach (var target in targets)
                {
                    foreach (int port in ports)
                    {
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            await udp.SendAsync(packet, new IPEndPoint(target, port), ct);
                            // Counts datagrams accepted by the socket, not packets delivered.
                            sent++;
                        }
                        catch (SocketException)
                        {
                            // An unreachable subnet fails only its own send.
                        }
                    }
                }
            }
        }
        return new WakeOnLanSendResult { PacketsSent = sent };
    }

    private static byte[] BuildMagicPacket(byte[] mac)
    {
        // 6 + 16 × 6 = 102 bytes.
        var packet = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++)
            packet[i] = 0xFF;
        for (int i = 0; i < 16; i++)
            Buffer.BlockCopy(mac, 0, packet, 6 + i * 6, 6);
        return packet;
    }

    /// <summary>Accepts AA:BB:CC:DD:EE:FF, AA-BB-CC-DD-EE-FF and AABBCCDDEEFF.</summary>
    private static bool TryParseMac(string? text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text))
            return false;
        // Dots are removed too, so AABB.CCDD.EEFF also parses. Separators may stand anywhere, as
        // only 12 hex digits must remain.
        string hex = text.Trim().Replace(":", string.Empty).Replace("-", string.Empty).Replace(".", string.Empty);
        if (hex.Length != 12)
            return false;
        var bytes = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            if (!byte.TryParse(hex.AsSpan(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                return false;
        }
        mac = bytes;
        return true;
    }

    /// <summary>
    /// Upper-case colon form, which TryParseMac reads back.
    /// </summary>
    private static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Reads the adapter's standard "*WakeOnMagicPacket" driver keyword. Outside Windows, or when
    /// the adapter has no such setting, wake is reported off.
    /// </summary>
    private static bool IsMagicPacketWakeEnabled(string interfaceId)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using var key = OpenAdapterKey(interfaceId, writable: false);
            // Convert.ToString gives "1" for both REG_SZ "1" and REG_DWORD 1; any other value
            // means off.
            return key?.GetValue(MagicPacketKeyword) is { } v
                   && string.Equals(Convert.ToString(v, CultureInfo.InvariantCulture), "1", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Finds the adapter's driver key by its NetCfgInstanceId, which equals NetworkInterface.Id.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static RegistryKey? OpenAdapterKey(string interfaceId, bool writable)
    {
        using var classKey = Registry.LocalMachine.OpenSubKey(NetAdapterClassKey, writable: false);
        if (classKey is null)
            return null;
        foreach (string name in classKey.GetSubKeyNames())
        {
            RegistryKey? sub;
            try
            {
                sub = classKey.OpenSubKey(name, writable);
            }
            catch (System.Security.SecurityException)
            {
                // Subkeys this process may not open are skipped.
                continue;
            }
            if (sub is null)
                continue;
            // The caller owns and must dispose the returned key; every non-matching key is
            // disposed here.
            if (string.Equals(sub.GetValue("NetCfgInstanceId") as string, interfaceId, StringComparison.OrdinalIgnoreCase))
                return sub;
            sub.Dispose();
        }
        return null;
    }
}
