/*
 * Starts an external server for the test fixtures on a loopback port taken from FreePort. It
 * drains the server's output, and the constructor returns only once a TCP connection to that port
 * succeeds. Dispose kills the whole process tree and waits up to ten seconds for it to exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DriveConnector.Tests;

/// <summary>A server the tests start on a free loopback port, waited for (at most 30 s) and killed after them.</summary>
public sealed class ServerProcess : IDisposable
{
    private readonly Process _process;

    public ServerProcess(string fileName, Func<int, IEnumerable<string>> arguments)
    {
        Port = FreePort();
        _process = Process.Start(new ProcessStartInfo(fileName, arguments(Port))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        })!;
        // Empty handlers plus the Begin...ReadLine calls keep the redirected pipes drained. If
        // that output were never read, a full pipe could stall the server.
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // The exception filter lets the SocketException escape once the deadline passes or the
            // process has exited, so a failed start throws instead of looping.
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    public static int FreePort()
    {
        // Binding to port 0 makes the system choose an unused port, which is read back before the
        // listener stops.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited, and that case
        // is ignored.
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}
