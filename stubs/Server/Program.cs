// Stand-in for the BIM web service: the command line start (dotnet run --project stubs/Server -- --port 5080 --data DIR).
using System;
using System.Threading;

internal static class Program
{
    public static int Main(string[] args)
    {
        int port = 5080;
        string data = "server-data";
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port")
                port = int.Parse(args[i + 1]);
            else if (args[i] == "--data")
                data = args[i + 1];
            else
            {
                Console.Error.WriteLine("usage: Server --port PORT --data DIR");
                return 2;
            }
        }
        var service = new BimService(data);
        service.Start(port);
        Console.WriteLine($"BIM service stand-in listening on {service.Url} (app BASE_URL {service.Url}App/), data in {System.IO.Path.GetFullPath(data)}");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            stop.Set();
        };
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => stop.Set();
        stop.WaitOne();
        service.Stop();
        return 0;
    }
}
