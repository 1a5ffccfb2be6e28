// A STAND-IN for the GarnoTra licence key server, which can't be had here. Run it with a port,
// build the app with -p:GarnoTraKeyServer=http://127.0.0.1:<port>, and every activation and
// validation is refused with an error message. It never grants a licence.
using GarnoTra.Stubs;

if (args.Length < 1 || !int.TryParse(args[0], out var port) || port is < 1 or > 65535)
{
    Console.Error.WriteLine("Usage: KeyServerStub <port>   (listens on 127.0.0.1:<port>)");
    return 2;
}

await using var server = new KeyServerStub(port);
Console.WriteLine($"Licence key server STAND-IN listening on {server.BaseAddress} — it refuses every request.");
Console.WriteLine("Press Ctrl+C to stop.");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stopped.TrySetResult();
};
await stopped.Task;
return 0;
