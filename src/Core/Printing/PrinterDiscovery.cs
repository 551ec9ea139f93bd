using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using EldeVex.Core.Services;

namespace EldeVex.Core.Printing;

/// <summary>
/// Looks for network receipt printers without asking the user for an IP address.
///
/// Two channels are used:
/// * mDNS (<see cref="MdnsBrowser"/>) — quick, and it names printers properly.
/// * a TCP sweep of the local subnet — for printers that never announce
///   themselves, so the scan stays as a fallback.
/// </summary>
public sealed partial class PrinterDiscovery : ObservableObject
{
    // Common receipt-printer ports: RAW (9100/9101) and IPP (631).
    private static readonly int[] ScanPorts = [9100, 9101, 631];
    private static readonly TimeSpan MdnsTimeout = TimeSpan.FromSeconds(4);

    // A LAN host answers inside tens of milliseconds; 550 ms is generous.
    private static readonly TimeSpan HostTimeout = TimeSpan.FromMilliseconds(550);
    private const int BatchSize = 24;
    private CancellationTokenSource? _lifetime;

    public bool IsBusy => IsScanning || IsSubnetScanning;
    public bool HasError => !string.IsNullOrEmpty(LastError);
    public bool HasFound => Found.Count > 0;
    public bool HasSystem => System.Count > 0;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isScanning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsBusy))] private bool _isSubnetScanning;
    [ObservableProperty] private double _subnetProgress;
    [ObservableProperty] private string _subnetLabel = string.Empty;
    [ObservableProperty] private string _localAddress = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasError))] private string? _lastError;

    public ObservableCollection<DiscoveredPrinter> Found { get; } = [];

    /// <summary>Printers already installed in Windows and usable with USB.</summary>
    public ObservableCollection<DiscoveredPrinter> System { get; } = [];

    /// <summary>
    /// Runs mDNS first — it is quick and names printers properly — and falls
    /// back to the subnet sweep only when mDNS heard nothing.
    /// </summary>
    public async Task StartAsync()
    {
        // Both phases count as busy here, so a second start never overlaps a running mDNS browse
        // or sweep.
        if (IsBusy)
            return;

        // Cancels whatever an earlier run left on the old token before this run gets a source of
        // its own.
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = new CancellationTokenSource();
        var ct = _lifetime.Token;

        LastError = null;
        LoadSystemPrinters();
        IsScanning = true;
        try
        {
            // There is no catch here. If the browse throws, finally still clears IsScanning and
            // the exception leaves StartAsync.
            var heard = await MdnsBrowser.BrowseAsync(MdnsTimeout, ct);
            foreach (var printer in heard)
                Upsert(printer);
            AppLog.Info("printer", $"mDNS: найдено принтеров {heard.Count}");
        }
        finally
        {
            IsScanning = false;
        }

        // Stop() during mDNS cancels this token and nulls _lifetime. Without this check the sweep
        // would start anyway on a fresh source.
        if (ct.IsCancellationRequested)
            return;
        // Found is not cleared on start, so rows from an earlier run also suppress the sweep until
        // Reset.
        if (Found.Count == 0)
            await ScanSubnetAsync();
    }

    /// <summary>
    /// Sweeps the local /24 subnet for any host answering on a printer port.
    /// Run explicitly when you know the printer is plugged into the cashier's
    /// network but advertises nothing.
    /// </summary>
    public async Task ScanSubnetAsync()
    {
        if (IsSubnetScanning)
            return;

        var localAddress = LocalAddressV4();
        if (localAddress is null)
        {
            LastError = "Не удалось определить сеть кассы. Проверьте, что кабель или Wi-Fi подключены.";
            return;
        }

        // Reuses the source StartAsync made, so Stop cancels both phases. A sweep started on its
        // own creates one here.
        _lifetime ??= new CancellationTokenSource();
        var ct = _lifetime.Token;
        var prefix = Prefix(localAddress);
        LastError = null;
        LocalAddress = localAddress.ToString();
        SubnetProgress = 0;
        IsSubnetScanning = true;
        SubnetLabel = $"{prefix}.1 — {prefix}.254 · касса: {LocalAddress}";
        // Last octet of the till's own address, left out so the sweep does not probe the till
        // itself.
        var own = localAddress.GetAddressBytes()[3];

        try
        {
            // Port-major order: every host is checked on one port before
            // moving on to the next, so a printer that does not answer on
            // 9100 is still found on 9101 or IPP.
            var hosts = Enumerable.Range(1, 254).Where(octet => octet != own).ToArray();
            // With the till's octet in 1–254, this is 253 hosts × 3 ports = 759 probes. At 24 per
            // batch that is 11 batches per port, 33 in all, each bounded by HostTimeout, so a
            // silent subnet takes about 33 × 0.55 s ≈ 18 s.
            var total = hosts.Length * ScanPorts.Length;
            var done = 0;
            foreach (var port in ScanPorts)
            {
                for (var i = 0; i < hosts.Length; i += BatchSize)
                {
                    // Checked only between batches, because a running batch ends by its own 550 ms
                    // deadlines. Returning here still runs finally.
                    if (ct.IsCancellationRequested)
                        return;
                    // The last batch is shorter: 253 = 10 × 24 + 13.
                    var batch = hosts.Skip(i).Take(BatchSize).ToArray();
                    // ProbeAsync swallows every failure, so WhenAll never throws for an
                    // unreachable host.
                    await Task.WhenAll(batch.Select(octet => ProbeAsync($"{prefix}.{octet}", port, ct)));
                    done += batch.Length;
                    // Max guards against a zero total, and Min keeps rounding from passing 1.
                    SubnetProgress = Math.Min(1, done / (double)Math.Max(1, total));
                }
            }
            SubnetProgress = 1;

            // Counts rows from either channel, so an mDNS row from this run or an earlier one also
            // suppresses the message.
            if (Found.Count == 0)
                LastError = $"В диапазоне {prefix}.1 — {prefix}.254 принтер не ответил на порты {string.Join(", ", ScanPorts)}. "
                    + "Если IP принтера известен — добавьте его вручную; "
                    + "если он в другой подсети (гостевой Wi-Fi, отдельный VLAN) — касса его не увидит.";
        }
        catch (OperationCanceledException)
        {
            // Stopped from elsewhere — the UI already moved on.
        }
        finally
        {
            IsSubnetScanning = false;
        }
    }

    /// <summary>
    /// Replaces the list on every call. The queue name fills both of the first two arguments, with
    /// port 0.
    /// </summary>
    public void LoadSystemPrinters()
    {
        System.Clear();
        foreach (var queue in WindowsPrinters.Installed())
            System.Add(new DiscoveredPrinter(queue, queue, 0, "USB"));
        OnPropertyChanged(nameof(HasSystem));
    }

    /// <summary>
    /// The flags are cleared at once, before running tasks notice the cancellation. _lifetime is
    /// left null, so the next run makes a new source.
    /// </summary>
    public void Stop()
    {
        _lifetime?.Cancel();
        _lifetime?.Dispose();
        _lifetime = null;
        IsScanning = false;
        IsSubnetScanning = false;
        SubnetProgress = 0;
    }

    /// <summary>
    /// Clears only the network results; System and the scanning flags are left as they are.
    /// </summary>
    public void Reset()
    {
        Found.Clear();
        LastError = null;
        SubnetProgress = 0;
        SubnetLabel = string.Empty;
        OnPropertyChanged(nameof(HasFound));
    }

    private async Task ProbeAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            // Linked to the run's token, so Stop ends pending probes before their 550 ms run out.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(HostTimeout);
            await client.ConnectAsync(host, port, deadline.Token);

            // Nothing is sent: an open connection is enough, and it is closed on leaving. The
            // continuation may run off the UI thread, which is why Upsert is posted.
            UiThread.Post(() => Upsert(new DiscoveredPrinter($"Принтер {host}", host, port, port == 631 ? "IPP" : "RAW")));
        }
        catch (Exception)
        {
            // Refused, timed out or unreachable — most hosts. Never surface.
        }
    }

    /// <summary>
    /// One row per physical printer. Two channels can name the same box twice
    /// — the subnet sweep calls it "Принтер 192.168.1.233" while mDNS reads
    /// "Printer" — and a cashier presented with both cannot tell which to
    /// choose. At the same address, the mDNS reading wins: a service name
    /// beats a guessed host name, and the first row already owns the spot in
    /// the list, so it is replaced rather than duplicated.
    /// </summary>
    private void Upsert(DiscoveredPrinter printer)
    {
        // Same address on a different port is a second service on the same box
        // (printing + scanning) — one row, not two.
        for (var i = 0; i < Found.Count; i++)
        {
            if (!string.Equals(Found[i].Id, printer.Id, StringComparison.Ordinal))
                continue;
            // Only a sweep-named row gives way, and only to a non-sweep name. Two sweep hits on
            // 9100 and 631 for one host keep the 9100 row.
            if (Found[i].Name.StartsWith("Принтер ", StringComparison.Ordinal)
                && !printer.Name.StartsWith("Принтер ", StringComparison.Ordinal))
                Found[i] = printer;
            // Replacing by index keeps Count the same, so HasFound needs no notification on this
            // path.
            return;
        }

        AppLog.Info("printer", $"найден {printer.Name} [{printer.AddressLabel}] ({printer.ServiceType})");
        Found.Add(printer);
        // HasFound is computed, so its change has to be raised by hand.
        OnPropertyChanged(nameof(HasFound));
    }

    /// <summary>
    /// The address the cashier should be visible on, preferring an interface
    /// that has a gateway. <see cref="Dns.GetHostEntry(string)"/> would also
    /// return link-local, VPN and Docker addresses, from which the subnet scan
    /// learns nothing.
    /// </summary>
    private static IPAddress? LocalAddressV4()
    {
        try
        {
            // Prefer an interface with a gateway: the one with real connectivity.
            foreach (var routed in new[] { true, false })
            {
                // The first pass takes only interfaces with a gateway. The second accepts any
                // interface that is up and not loopback.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up
                        || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    var props = ni.GetIPProperties();
                    if (routed && props.GatewayAddresses.Count == 0)
                        continue;

                    foreach (var unicast in props.UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        if (IPAddress.IsLoopback(unicast.Address))
                            continue;
                        // A 169.254.x.x address means the interface has only a link-local address,
                        // not a real network to sweep.
                        if (unicast.Address.ToString().StartsWith("169.254.", StringComparison.Ordinal))
                            continue;
                        // The first usable address wins, in the order the OS lists interfaces and
                        // their addresses.
                        return unicast.Address;
                    }
                }
            }
        }
        catch (Exception err)
        {
            AppLog.Warn("printer", $"сеть кассы не определена: {err.Message}");
        }
        return null;
    }

    private static string Prefix(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return $"{bytes[0]}.{bytes[1]}.{bytes[2]}";
    }
}
