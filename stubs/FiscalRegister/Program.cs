// Stand-in for the fiscal register's HTTP interface ("Фискат Онлайн"), as
// src/Core/Fiscal/FiscatHttp.cs and FiscatDriver.cs speak it: one POST per connection to
// /api/<method> with a compact UTF-8 JSON object whose first key is formCode, answered with a JSON
// object {"rc": "...", "message"?: "...", "data"?: {...}}. Plain HTTP on loopback, port 8002 by
// default (FiscatProtocol.DefaultPort). State and the methods are in Register.cs, the server in
// RegisterServer.cs.
//
// Two small routes outside /api/ help tests reach the program's recovery paths:
//   POST /stub/drop-next  the next /api/ request (?method=addCash: the next of that method) is carried
//                         out, then the connection is cut with no reply (the driver sees DROPPED and
//                         asks getFDByExternalID / the cash report); each call drops one more reply;
//   GET  /stub/state      the register's state as JSON.
//
// Usage: dotnet run --project stubs/FiscalRegister -- [--port 8002] [--busy 1] [--shift-hours 24]

using EldeVex.Stubs.FiscalRegister;

var port = 8002;
var busyAfterPrint = 1;
var shiftHours = 24.0;
for (var i = 0; i < args.Length; i++)
{
    var value = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--port" when int.TryParse(value, out var p) && p is > 0 and <= 65535: port = p; i++; break;
        case "--busy" when int.TryParse(value, out var b) && b >= 0: busyAfterPrint = b; i++; break;
        case "--shift-hours" when double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var h) && h > 0:
            shiftHours = h;
            i++;
            break;
        default:
            Console.Error.WriteLine("usage: FiscalRegister [--port N] [--busy N] [--shift-hours H]");
            return 2;
    }
}

await using var server = await RegisterServer.StartAsync(port, busyAfterPrint, TimeSpan.FromHours(shiftHours), Console.WriteLine);
Console.WriteLine($"fiscal register stand-in: listening on http://127.0.0.1:{server.Port}/api/ (busy answers after each printed document: {busyAfterPrint}, shift limit {shiftHours} h)");
await server.WaitForShutdownAsync();
return 0;
