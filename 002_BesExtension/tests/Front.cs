/*
 * Front binds a NetMQ PULL and PUSH socket on random loopback ports, launches the built
 * BesExtension with dotnet and those ports, and blocks until the first message arrives, which it
 * keeps as the start event. Request is Send followed by one Receive, so it assumes the next
 * message is the reply. Root is the nearest ancestor of the test output folder that has a stubs
 * folder, and other projects' builds are found under it with the same configuration name.
 * OrchServer runs the server stub as a process on a port it found free and waits until that port
 * accepts TCP connections.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using NetMQ;
using NetMQ.Sockets;
using Xunit;

// BesExtension holds a named mutex, so only one copy runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BesExtension.Tests;

/// <summary>
/// Acts as the front: binds PULL and PUSH on free ports and runs the built BesExtension against them,
/// waiting for its start event.
/// </summary>
sealed class Front : IDisposable
{
    static readonly string Root = FindRoot(AppContext.BaseDirectory);
    /// <summary>
    /// With an output folder of .../bin/Debug/net10.0/, the trailing separator is trimmed first so
    /// Parent is Debug rather than net10.0, giving "Debug".
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent!.Name;

    readonly PullSocket m_in = new();
    readonly PushSocket m_out = new();
    readonly Process m_bes;
    public readonly string[] StartEvent;

    public Front()
    {
        int inPort = m_in.BindRandomPort("tcp://127.0.0.1");
        int outPort = m_out.BindRandomPort("tcp://127.0.0.1");
        // The port Front pulls from is passed as beZmqInPort and the port it pushes to as
        // beZmqOutPort.
        m_bes = Run("002_BesExtension/src", "BesExtension", $"beZmqInPort={inPort} beZmqOutPort={outPort}");
        // Throws through the Assert in Receive if nothing comes within 10 s, so a Front that is
        // built has always seen a start event.
        StartEvent = Receive();
    }

    public static Process Run(string project, string name, string args)
    {
        string dll = Path.Combine(Root, project, "bin", Configuration, "net10.0", name + ".dll");
        var process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {args}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Path.GetDirectoryName(dll),
        })!;
        // Output is read and thrown away in the background, so a full output pipe cannot stall the
        // child. Standard input stays redirected for OrchServer.Type.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        return process;
    }

    public string[] Request(string reqId, int cmd, string data = "")
    {
        Send(reqId, cmd, data);
        return Receive();
    }

    /// <summary>
    /// The three frames are request id, command number as decimal text, and data, matching the
    /// frames BesExtension sends back.
    /// </summary>
    public void Send(string reqId, int cmd, string data) =>
        m_out.SendMoreFrame(reqId).SendMoreFrame(cmd.ToString()).SendFrame(data);

    public string[] Receive(int seconds = 10)
    {
        var msg = new NetMQMessage();
        Assert.True(m_in.TryReceiveMultipartMessage(TimeSpan.FromSeconds(seconds), ref msg), "no message from BesExtension");
        return msg.Select(f => f.ConvertToString()).ToArray();
    }

    /// <summary>
    /// Messages come back in arrival order, and each one gets its own timeout rather than sharing
    /// one for all.
    /// </summary>
    public string[][] Receive(int count, int seconds) => Enumerable.Range(0, count).Select(_ => Receive(seconds)).ToArray();

    public void Dispose()
    {
        // The process is killed before the sockets are disposed.
        Stop(m_bes);
        m_in.Dispose();
        m_out.Dispose();
    }

    public static void Stop(Process process)
    {
        process.Kill();
        process.WaitForExit();
    }

    /// <summary>
    /// Walks up one folder per call, trimming the trailing separator first so GetDirectoryName
    /// returns the parent, not the same folder.
    /// </summary>
    static string FindRoot(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!);
}

/// <summary>
/// The orchestration server's stand-in, run as a process on a free port; lines typed to it send calls.
/// </summary>
sealed class OrchServer : IDisposable
{
    public readonly int Port;
    Process m_process;

    public OrchServer()
    {
        // Binding to port 0 lets the system pick a free port. The listener is stopped at once so
        // the server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        m_process = Start();
    }

    /// <summary>
    /// Start stores the new process in m_process, so after Kill it can restart the server on the
    /// same Port, and Type and Kill then act on the new process.
    /// </summary>
    public Process Start()
    {
        m_process = Front.Run("stubs/OrchServer", "OrchServer", $"--urls http://127.0.0.1:{Port}");
        // Tries to connect up to 100 times, 100 ms apart, so about 10 s in all before giving up.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", Port);
                return m_process;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException("OrchServer did not listen");
    }

    /// <summary>
    /// ConnectionInfoJson is serialized on its own and embedded as a string inside the outer JSON,
    /// not as a nested object.
    /// </summary>
    public string ConnectInfo(int protocol) =>
        System.Text.Json.JsonSerializer.Serialize(new
        {
            OrchCommunicationProviderType = 1,
            ConnectionInfoJson = System.Text.Json.JsonSerializer.Serialize(new { Url = $"http://127.0.0.1:{Port}/orch", Protocol = protocol, BesSrNsJsonGz64MinLenToZip = 100 }),
        });

    public void Type(string line) => m_process.StandardInput.WriteLine(line);

    public void Kill() => Front.Stop(m_process);

    public void Dispose() => Kill();
}
