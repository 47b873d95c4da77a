/*
 * Starts the StandIns web app as a child dotnet process on a free loopback port and waits until it
 * serves its update manifest. StartAsync passes the URL and the manifest version as command-line
 * arguments. DisposeAsync kills the whole process tree. StandInsFixture shares one such process
 * among the tests of a class.
 */
using System.Diagnostics;

namespace DbTools.Tests;

/// <summary>
/// The stand-ins (stubs/StandIns, built by tests/run) running as a child process on a free loopback
/// port; manifestVersion is the version its update manifest publishes.
/// </summary>
public sealed class StandIns : IAsyncDisposable
{
    private Process? _process;
    public string BaseUrl { get; private set; } = "";

    public static async Task<StandIns> StartAsync(string manifestVersion = "99.0.0")
    {
        // The path is resolved five folders up from the test output folder and expects a Debug
        // net10.0 build of StandIns to exist there.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/StandIns/bin/Debug/net10.0/StandIns.dll"));
        var s = new StandIns { BaseUrl = $"http://127.0.0.1:{AppInstance.FreePort()}" };
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", s.BaseUrl, "--Manifest:Version", manifestVersion }) psi.ArgumentList.Add(a);
        s._process = Process.Start(psi)!;
        // Reading stdout and stderr asynchronously keeps the redirected pipes from filling up and
        // blocking the child.
        s._process.BeginOutputReadLine();
        s._process.BeginErrorReadLine();
        using var http = new HttpClient();
        // Polls up to 120 times, 250 ms apart, which is about 30 seconds, and stops early if the
        // process exits. Connection errors during startup are swallowed.
        for (var i = 0; i < 120 && !s._process.HasExited; i++)
        {
            try { if ((await http.GetAsync(s.BaseUrl + "/downloads/config.json")).IsSuccessStatusCode) return s; }
            catch (HttpRequestException) { }
            await Task.Delay(250);
        }
        // On timeout or early exit, the process is cleaned up before the error is thrown.
        await s.DisposeAsync();
        throw new InvalidOperationException("Stand-ins did not start from " + dll);
    }

    public async ValueTask DisposeAsync()
    {
        if (_process is { HasExited: false })
        {
            // Killing the whole tree also ends any process the dotnet host started, not just the
            // host itself.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process?.Dispose();
    }
}

/// <summary>One stand-ins process shared by the tests of a class.</summary>
public class StandInsFixture : IAsyncLifetime
{
    public StandIns Stubs { get; private set; } = null!;
    public async Task InitializeAsync() => Stubs = await StandIns.StartAsync();
    public async Task DisposeAsync() => await Stubs.DisposeAsync();
}
