// Stands in for the Ralvalix API: starts the stand-in server on 127.0.0.1 until stopped.
using RalvalixServer;

if (args.Length < 3 || !int.TryParse(args[0], out var port) || !Directory.Exists(args[1]))
{
    Console.Error.WriteLine("usage: RalvalixServer <port> <data folder> <free key> [<free key> ...]");
    return 2;
}
using var server = new ApiServer(port, args[1], args.Skip(2));
server.Start();
Console.WriteLine("Ralvalix API stand-in at " + server.BaseUrl);
await Task.Delay(Timeout.Infinite);
return 0;
