using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Flex.Smoothlake.FlexLib;

namespace FRStack.Tests;

/// <summary>
/// A radio on loopback held by a test: announces itself to the discovery port, takes one client,
/// sends the status lines the test gives it and records the commands it gets.
/// </summary>
public sealed class FakeRadio : IDisposable
{
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    readonly BlockingCollection<string> commands = new();
    readonly TaskCompletionSource<StreamWriter> connected = new();
    readonly CancellationTokenSource stop = new();

    public FakeRadio()
    {
        listener.Start();
        _ = Serve();
    }

    public string Serial { get; } = Guid.NewGuid().ToString("N")[..12];
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>A radio of the library for this fake, as discovery would make it.</summary>
    public Radio NewRadio() => new("fake", Serial, "Fake", "N0CALL", IPAddress.Loopback, Port);

    /// <summary>Sends discovery datagrams until a client connects.</summary>
    public void Announce() => Task.Run(async () =>
    {
        using var udp = new UdpClient();
        byte[] text = Encoding.UTF8.GetBytes($"model=fake serial={Serial} nickname=Fake callsign=N0CALL ip=127.0.0.1 port={Port}");
        while (!connected.Task.IsCompleted && !stop.IsCancellationRequested)
        {
            await udp.SendAsync(text, text.Length, "127.0.0.1", API.DiscoveryPort);
            await Task.Delay(200);
        }
    });

    async Task Serve()
    {
        try
        {
            using TcpClient client = await listener.AcceptTcpClientAsync(stop.Token);
            var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
            writer.WriteLine("V1.4.0.0");
            writer.WriteLine("H0001");
            connected.SetResult(writer);
            var reader = new StreamReader(client.GetStream());
            string line;
            while ((line = await reader.ReadLineAsync(stop.Token)) != null)
            {
                string[] parts = line.Split('|', 2);
                commands.Add(parts[1]);
                lock (writer) writer.WriteLine($"R{parts[0][1..]}|0|");
            }
        }
        catch (Exception) when (stop.IsCancellationRequested) { }
    }

    /// <summary>Sends status lines ("slice 0 RF_frequency=14.2", ...).</summary>
    public void Send(params string[] bodies)
    {
        Assert.True(connected.Task.Wait(5000), "no client connected to the fake radio");
        StreamWriter writer = connected.Task.Result;
        lock (writer)
            foreach (string body in bodies)
                writer.WriteLine($"S0001|{body}");
    }

    /// <summary>The next command the radio got, or null after the wait.</summary>
    public string NextCommand(int ms = 5000) => commands.TryTake(out string command, ms) ? command : null;

    /// <summary>Waits for a command, passing over the others.</summary>
    public void Expect(string command, int ms = 5000) => Wait.For(NextCommand, c => c == command, $"the radio to get \"{command}\"", ms);

    public void Dispose()
    {
        stop.Cancel();
        listener.Stop();
    }
}

/// <summary>A UDP listener on a free loopback port.</summary>
public sealed class UdpListener : IDisposable
{
    readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));

    public int Port => ((IPEndPoint)udp.Client.LocalEndPoint).Port;
    public readonly List<string> Seen = new();

    /// <summary>The next packet, or null after the wait.</summary>
    public string Next(int ms = 5000)
    {
        udp.Client.ReceiveTimeout = ms;
        try
        {
            IPEndPoint from = null;
            string packet = Encoding.UTF8.GetString(udp.Receive(ref from));
            Seen.Add(packet);
            return packet;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public void Dispose() => udp.Dispose();
}

public static class Wait
{
    /// <summary>Takes messages from next (null: none yet) until one matches.</summary>
    public static string For(Func<int, string> next, Func<string, bool> match, string what, int ms = 5000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            string message = next((int)Math.Max(1, (end - DateTime.Now).TotalMilliseconds));
            if (message != null && match(message))
                return message;
        }
        Assert.Fail("timed out waiting for " + what);
        return null;
    }

    public static void Until(Func<bool> condition, string what, int ms = 5000)
    {
        DateTime end = DateTime.Now.AddMilliseconds(ms);
        while (!condition())
        {
            Assert.True(DateTime.Now < end, "timed out waiting for " + what);
            Thread.Sleep(20);
        }
    }
}

/// <summary>
/// Tests that use the discovery port, the singletons or a host run one at a time.
/// </summary>
[CollectionDefinition("radio", DisableParallelization = true)]
public class RadioCollection { }
