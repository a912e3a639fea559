/*
 * Starts examples/Game once, as host in a fresh temp folder on a free loopback port with LANG set
 * to English, and sends all console output into one shared buffer. Static initializers run in
 * declaration order, so Dir and Port exist before Start uses them, and StartOutput keeps what
 * loading printed. Run and Do clear the buffer, act, and return only what the action printed.
 */
using System.Net;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelraFen.Tests;

// examples/Game started once as host, in English, in its own folder; commands are typed into it and
// what the game and the mod print is returned.
internal static class Host
{
    private static readonly StringWriter Buffer = new();
    private static readonly TextWriter Out = TextWriter.Synchronized(Buffer);
    public static readonly string Dir = Directory.CreateTempSubdirectory("belrafen").FullName;
    public static readonly int Port = FreePort();
    public static readonly string StartOutput = Start();

    private static string Start()
    {
        Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        Directory.SetCurrentDirectory(Dir);
        Console.SetOut(Out);
        Program.Start(true, Port, "LCSaveFile1");
        return Take();
    }

    public static string Run(params string[] lines) => Do(() => { foreach (string line in lines) Program.Run(line); });

    public static string Do(Action action)
    {
        // Output printed before the action, for instance by background work, is dropped so it does
        // not show up in this result.
        Take();
        action();
        return Take();
    }

    private static string Take()
    {
        lock (Out)
        {
            string text = Buffer.ToString();
            Buffer.GetStringBuilder().Clear();
            return text;
        }
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
