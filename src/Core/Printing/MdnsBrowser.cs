using System.Collections.Concurrent;
using System.Net.Sockets;
using EldeVex.Core.Services;
using Makaretu.Dns;

namespace EldeVex.Core.Printing;

/// <summary>
/// Поиск принтеров, которые объявляют себя в локальной сети по mDNS (Bonjour): RAW-печать
/// на 9100, LPD и IPP. Спрашивает и слушает заданное время, потом отдаёт всё услышанное.
/// </summary>
public static class MdnsBrowser
{
    /// <summary>Службы печати и как их называет поиск принтеров.</summary>
    private static readonly (string Service, string Kind)[] Services =
    [
        ("_pdl-datastream._tcp.local", "RAW"),
        ("_printer._tcp.local", "LPD"),
        ("_ipp._tcp.local", "IPP"),
    ];

    /// <summary>
    /// Слушает <paramref name="timeout"/>. Отмена не ошибка: возвращается то, что
    /// успели услышать.
    /// </summary>
    public static async Task<IReadOnlyList<DiscoveredPrinter>> BrowseAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var heard = new ConcurrentQueue<ResourceRecord>();
        using var mdns = new MulticastService();
        // Запрос уходит, когда служба нашла сетевой интерфейс: раньше ему не через что уйти.
        mdns.NetworkInterfaceDiscovered += (_, _) =>
        {
            foreach (var (service, _) in Services)
                mdns.SendQuery(service, type: DnsType.PTR);
        };
        mdns.AnswerReceived += (_, e) =>
        {
            foreach (var record in e.Message.Answers.Concat(e.Message.AdditionalRecords))
                heard.Enqueue(record);
        };

        try
        {
            mdns.Start();
            await Task.Delay(timeout / 2, ct).ConfigureAwait(false);
            // Не все принтеры кладут адрес и порт в ответ на первый вопрос — переспрашиваем.
            foreach (var (name, type) in Missing(heard.ToList()))
                mdns.SendQuery(name, type: type);
            await Task.Delay(timeout - timeout / 2, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Поиск остановили с экрана — отдаём услышанное.
        }
        catch (Exception ex) when (ex is SocketException or InvalidOperationException)
        {
            AppLog.Warn("printer", "mDNS недоступен: " + ex.Message);
        }
        finally
        {
            mdns.Stop();
        }
        return Collect(heard);
    }

    /// <summary>
    /// Принтеры из услышанных записей: служба (SRV) даёт узел и порт, адрес узла (A) —
    /// IP. Без адреса остаётся имя узла.
    /// </summary>
    internal static List<DiscoveredPrinter> Collect(IEnumerable<ResourceRecord> records)
    {
        var all = records.ToList();
        var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in all.OfType<ARecord>())
            addresses.TryAdd(Key(a.Name), a.Address.ToString());

        var found = new List<DiscoveredPrinter>();
        foreach (var srv in all.OfType<SRVRecord>())
        {
            if (KindOf(srv.Name) is not { } kind || srv.Port == 0) continue;
            var target = Key(srv.Target);
            var host = addresses.GetValueOrDefault(target) ?? target;
            var name = srv.Name.Labels.Count > 0 ? srv.Name.Labels[0] : host;
            var printer = new DiscoveredPrinter(name, host, srv.Port, kind);
            if (found.All(p => p.Id != printer.Id)) found.Add(printer);
        }
        return found;
    }

    /// <summary>Что переспросить: службы без SRV и узлы без адреса.</summary>
    private static IEnumerable<(DomainName Name, DnsType Type)> Missing(List<ResourceRecord> records)
    {
        var services = records.OfType<SRVRecord>().Select(s => Key(s.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hosts = records.OfType<ARecord>().Select(a => Key(a.Name)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var ptr in records.OfType<PTRRecord>().Where(p => KindOf(p.DomainName) is not null))
            if (services.Add(Key(ptr.DomainName)))
                yield return (ptr.DomainName, DnsType.SRV);
        foreach (var srv in records.OfType<SRVRecord>().Where(s => KindOf(s.Name) is not null))
            if (hosts.Add(Key(srv.Target)))
                yield return (srv.Target, DnsType.A);
    }

    private static string? KindOf(DomainName instance)
    {
        var name = Key(instance);
        foreach (var (service, kind) in Services)
            if (name.EndsWith("." + service, StringComparison.OrdinalIgnoreCase))
                return kind;
        return null;
    }

    private static string Key(DomainName name) => name.ToString().TrimEnd('.');
}
