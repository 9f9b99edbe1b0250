/*
 * Tests the installer end to end by running its built assembly as a child process, with its config
 * and temp directories redirected into a per-test temporary home. A loopback HTTP server stands in
 * for the model download and returns a fixed status and body. Each test checks the exit code, the
 * console output, the files left under the config home, and that the temp directory ends up empty.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class InstallerTests : IDisposable
{
    /// <summary>
    /// Path relative to the config home where installed model files are expected.
    /// </summary>
    private const string Installed = "MetaQuotes/Terminal/Common/Files/services/easytradingai";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own home, and Dispose
    /// deletes it recursively.
    /// </summary>
    private readonly string home = Directory.CreateTempSubdirectory("easybots-").FullName;

    public void Dispose() => Directory.Delete(home, true);

    // Runs the built installer as a child process against a loopback server that answers every request with status and body.
    private async Task<(int exit, string stdout, string stderr)> RunInstaller(int status, byte[] body, Action<string>? prepare = null)
    {
        Directory.CreateDirectory(Path.Combine(home, "config"));
        Directory.CreateDirectory(Path.Combine(home, "tmp"));
        // Runs after the config directory exists, so a test can seed files there before the
        // installer starts.
        prepare?.Invoke(Path.Combine(home, "config"));

        // Binding to port 0 lets the OS choose a free port. The probe is stopped so that
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        // This fire-and-forget loop answers every request, whatever its path, with the same status
        // and body.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var ctx = await server.GetContextAsync();
                ctx.Response.StatusCode = status;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "libuser32.dll.so"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "EASYBotsInstaller.dll") })
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
        start.Environment["TMPDIR"] = Path.Combine(home, "tmp");
        start.Environment["EASYBOTS_MODELS_URL"] = $"http://127.0.0.1:{port}/easytradingai.zip";
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(root, "stubs");
        using var process = Process.Start(start)!;
        // Both pipes are read before waiting on the process, so a full output buffer cannot stall
        // the child.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await stdout, await stderr);
    }

    /// <summary>
    /// Each entry's text is "model " plus its name. The archive is disposed before ToArray so the
    /// finished archive is in the byte array.
    /// </summary>
    private static byte[] Zip(params string[] names)
    {
        var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create))
        {
            foreach (var name in names)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write("model " + name);
            }
        }
        return bytes.ToArray();
    }

    [Fact]
    public async Task InstallsModelsAndReportsTheirPeriod()
    {
        string[] names = { "EURUSD/2024-01-02.bin", "EURUSD/2024-03-29.bin", "XAUUSD/2023-11-15.bin" };
        // Seeds names[0] with "old model" first, so the assertions also show that an existing file
        // is overwritten.
        var (exit, stdout, stderr) = await RunInstaller(200, Zip(names), config =>
        {
            Directory.CreateDirectory(Path.Combine(config, Installed, "EURUSD"));
            File.WriteAllText(Path.Combine(config, Installed, names[0]), "old model");
        });

        Assert.True(exit == 0, stdout + stderr);
        foreach (var name in names)
            Assert.Equal("model " + name, File.ReadAllText(Path.Combine(home, "config", Installed, name)));
        // The period runs from the earliest to the latest date across all folders: 2023-11-15 from
        // XAUUSD to 2024-03-29 from EURUSD.
        Assert.Contains("Ai Model data period: 2023-11-15 to 2024-03-29.", stdout);
        // The downloaded archive must not be left in TMPDIR.
        Assert.Empty(Directory.GetFiles(Path.Combine(home, "tmp")));
        Assert.Contains("RalsaVex.com — AI Model Installation Complete\nInstallation successful.", stdout);
    }

    /// <summary>
    /// 404 gives exit 2, and a non-zip body gives 3. A plain file placed where the first directory
    /// of Installed must go gives 1.
    /// </summary>
    [Theory]
    [InlineData(404, false, 2, "Download failed.", "RalsaVex.com — Download Error")]
    [InlineData(200, false, 3, "Archive error.", "RalsaVex.com — Archive Error")]
    [InlineData(200, true, 1, "Unexpected error.", "RalsaVex.com — Unexpected Error")]
    public async Task EachFailureHasItsExitCodeAndMessage(int status, bool fileAtDestination, int code, string error, string caption)
    {
        var (exit, stdout, stderr) = await RunInstaller(status, Encoding.UTF8.GetBytes("not a zip archive"),
            config => { if (fileAtDestination) File.WriteAllText(Path.Combine(config, "MetaQuotes"), ""); });

        Assert.Equal(code, exit);
        Assert.StartsWith(error, stderr);
        Assert.Contains(caption, stdout);
    }

    [Fact]
    public async Task ArchiveWithoutDatedNamesReportsNoPeriod()
    {
        // Neither name carries a date, so only the generic period message is expected.
        var (exit, stdout, _) = await RunInstaller(200, Zip("EURUSD/model.bin", "readme.txt"));

        Assert.Equal(0, exit);
        Assert.Contains("Ai Model data period detected.", stdout);
    }
}
