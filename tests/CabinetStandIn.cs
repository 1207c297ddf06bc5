using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace CyraLor.Tests;

/// <summary>Builds the cabinet stand-in (stubs/Cabinet) once, starts copies of it on free loopback
/// ports (one per set of options) and kills them when the tests are done.</summary>
public sealed class CabinetStandIn : IDisposable
{
    public sealed record Server(Uri Uri, string Episodes);

    private static readonly string Project = Path.Combine(FindRoot(AppDomain.CurrentDomain.BaseDirectory), "stubs", "Cabinet");
    private readonly Dictionary<string, Server> servers = [];
    private readonly List<Process> running = [];

    public CabinetStandIn()
    {
        // -nodeReuse:false and UseSharedCompilation=false keep MSBuild nodes and the compiler
        // server from staying alive after the build process exits.
        using var build = Run("build \"" + Project + "\" -c Release -nodeReuse:false -p:UseSharedCompilation=false");
        // Stdout is read to the end before WaitForExit, so a long build log cannot fill the pipe
        // and stall the build.
        var log = build.StandardOutput.ReadToEnd();
        build.WaitForExit();
        if (build.ExitCode != 0) throw new InvalidOperationException("stand-in build failed:\n" + log);
    }

    /// <summary>The stand-in started with these options (once per set).</summary>
    public Server Get(params string[] options)
    {
        // Options given in another order make a different key, and so a separate server.
        var key = string.Join(" ", options);
        lock (servers)
        {
            if (servers.TryGetValue(key, out var known)) return known;
            var port = FreePort();
            var episodes = Path.Combine(Path.GetTempPath(), "cabinet-test-" + Guid.NewGuid().ToString("N"));
            var p = Run($"\"{Path.Combine(Project, "bin", "Release", "net10.0", "Cabinet.dll")}\" --port {port} --episodes \"{episodes}\" {key}");
            running.Add(p);
            // The empty handler with BeginOutputReadLine keeps draining the server's redirected
            // stdout, so its logging never blocks on a full pipe.
            p.OutputDataReceived += (_, _) => { };
            p.BeginOutputReadLine();
            for (var until = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            {
                // A refused connection is retried every 200 ms; once the process has exited or 60
                // s have passed, the SocketException escapes and Get fails.
                try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (!p.HasExited && DateTime.UtcNow < until) { }
            }
            return servers[key] = new Server(new Uri($"http://127.0.0.1:{port}/"), episodes);
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    private static Process Run(string arguments)
    {
        var psi = new ProcessStartInfo("dotnet", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        // The test host runs under `dotnet test`: its MSBuild settings must not leak into this build.
        foreach (var k in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MSBUILD", StringComparison.OrdinalIgnoreCase)).ToList())
            psi.EnvironmentVariables.Remove(k);
        return Process.Start(psi)!;
    }

    private static string FindRoot(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs", "Cabinet")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);

    public void Dispose()
    {
        foreach (var p in running)
        {
            // Kill throws InvalidOperationException for a process that has already exited; the
            // process is disposed either way.
            try { p.Kill(); p.WaitForExit(5000); } catch (InvalidOperationException) { }
            p.Dispose();
        }
        foreach (var s in servers.Values)
            if (Directory.Exists(s.Episodes)) Directory.Delete(s.Episodes, true);
    }
}
