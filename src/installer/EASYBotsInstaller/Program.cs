/*
 * Downloads a zip archive of model files, extracts it into a services folder under the terminal's
 * shared Common\Files directory in the user's roaming AppData, and reports the period that the
 * extracted file names cover. Main runs four numbered steps in order: create the target folder,
 * stream the archive to a .part file and move it over the temp zip, extract with overwrite, then
 * scan the extracted names for dates. Each failure class maps to its own exit code and error
 * dialog, while success returns 0. The temp zip is removed on success, and its .part sibling is
 * removed in finally on every path.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

internal class Program
{
    // Win32 MessageBox
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);
    /// <summary>
    /// Style flags for MessageBoxW's type argument; an OK-only button is combined by bitwise OR
    /// with one icon flag.
    /// </summary>
    private const uint MB_OK = 0x00000000;
    private const uint MB_ICONINFORMATION = 0x00000040;
    private const uint MB_ICONERROR = 0x00000010;

    private static async Task<int> Main()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Extraction target; CreateDirectory in step 1 builds every missing level of this chain
        // and does nothing if it already exists.
        var targetDir = Path.Combine(appData, "MetaQuotes", "Terminal", "Common", "Files", "services", "easytradingai");
        var tempZip = Path.Combine(Path.GetTempPath(), "easytradingai.zip");
        // This is the same name DownloadWithProgressAsync derives for its partial file, so Main
        // can clean up an interrupted download.
        var tempPart = tempZip + ".part";

        try
        {
            Console.WriteLine("EASY Bots Installer — RalsaVex.com");
            Console.WriteLine("This tool installs AI models into the MetaTrader 5 Common Files.");
            Console.WriteLine();

            Console.WriteLine("[1/4] Preparing destination folder...");
            Directory.CreateDirectory(targetDir);
            Console.WriteLine("Destination prepared.");
            Console.WriteLine();

            Console.WriteLine("[2/4] Downloading AI models...");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
            {
                // The EASYBOTS_MODELS_URL environment variable, when set, overrides the built-in
                // archive address.
                await DownloadWithProgressAsync(http, Environment.GetEnvironmentVariable("EASYBOTS_MODELS_URL") ?? "https://downloads.vendor.example/easytradingai.zip", tempZip, CancellationToken.None);
            }
            Console.WriteLine();
            Console.WriteLine("Download complete.");
            Console.WriteLine();

            Console.WriteLine("[3/4] Extracting files...");
            // overwriteFiles: true lets a rerun replace files from an earlier install; a damaged
            // archive throws InvalidDataException, which maps to exit code 3.
            ZipFile.ExtractToDirectory(tempZip, targetDir, overwriteFiles: true);
            Console.WriteLine("Extraction complete.");
            Console.WriteLine();

            // Null when no extracted name parses as a date, in which case the summary and dialog
            // leave out the period.
            var dateRange = GetDateRangeFromNames(targetDir);
            var summary = dateRange is not null
                ? $"Ai Model data period: {dateRange.Value.min:yyyy-MM-dd} to {dateRange.Value.max:yyyy-MM-dd}."
                : "Ai Model data period detected.";

            TryDelete(tempZip);
            TryDelete(tempPart);

            Console.WriteLine("[4/4] All set!");
            Console.WriteLine(summary);
            Console.WriteLine("You can now open MetaTrader 5 and use Strategy Tester to backtest EASY Bots.");
            Console.WriteLine();

            MessageBoxW(IntPtr.Zero,
                "Installation successful.\n\n" +
                $"{(dateRange is not null
                    ? "EASY Bots are now ready for backtesting in MetaTrader 5 Strategy Tester.\n" +
                      "AI model data is available for the period:\n" +
                      $"{dateRange.Value.min:yyyy-MM-dd} to {dateRange.Value.max:yyyy-MM-dd}\n\n"
                    : "EASY Bots are now ready for backtesting in MetaTrader 5 Strategy Tester.\n\n")}" +
                "Press OK to continue.",
                "RalsaVex.com — AI Model Installation Complete",
                MB_OK | MB_ICONINFORMATION
            );

            return 0;
        }
        catch (HttpRequestException)
        {
            // Raised by EnsureSuccessStatusCode on a non-success status or by connection failures;
            // exit code 2.
            Console.Error.WriteLine("Download failed. Please try again. Support: support@vendor.example");
            MessageBoxW(IntPtr.Zero,
                "Network error while downloading AI models.\n" +
                "Please check your internet connection and try again.\n\n" +
                "Support: support@vendor.example",
                "RalsaVex.com — Download Error",
                MB_OK | MB_ICONERROR
            );
            return 2;
        }
        catch (InvalidDataException)
        {
            Console.Error.WriteLine("Archive error. Please try again later. Support: support@vendor.example");
            MessageBoxW(IntPtr.Zero,
                "The downloaded archive appears to be invalid or corrupted.\n" +
                "Please try again later.\n\n" +
                "Support: support@vendor.example",
                "RalsaVex.com — Archive Error",
                MB_OK | MB_ICONERROR
            );
            return 3;
        }
        catch (UnauthorizedAccessException)
        {
            Console.Error.WriteLine("Permission error. Please run with sufficient rights. Support: support@vendor.example");
            MessageBoxW(IntPtr.Zero,
                "Access denied while writing files.\n" +
                "Please run as a user with sufficient permissions and try again.\n\n" +
                "Support: support@vendor.example",
                "RalsaVex.com — Permission Error",
                MB_OK | MB_ICONERROR
            );
            return 5;
        }
        catch (Exception)
        {
            // Catch-all, which also receives the TaskCanceledException that HttpClient throws on
            // its 15-minute timeout, since that is not an HttpRequestException.
            Console.Error.WriteLine("Unexpected error. Please try again. Support: support@vendor.example");
            MessageBoxW(IntPtr.Zero,
                "Unexpected error during installation.\n" +
                "Please try again or contact support.\n\n" +
                "Support: support@vendor.example",
                "RalsaVex.com — Unexpected Error",
                MB_OK | MB_ICONERROR
            );
            return 1;
        }
        finally
        {
            // Runs on every exit path; TryDelete swallows its own errors, so cleanup cannot
            // replace the exit code already chosen.
            TryDelete(tempPart);
        }
    }

    // Download to a .part file with progress, then move it into place
    private static async Task DownloadWithProgressAsync(HttpClient http, string url, string destPath, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // ResponseHeadersRead returns once headers arrive, so the body is streamed in chunks
        // instead of being buffered whole in memory.
        using var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
        var tempPath = destPath + ".part";

        // Null when the server sends no Content-Length; RenderProgress then shows only the byte
        // count and speed.
        var total = resp.Content.Headers.ContentLength;
        var sw = Stopwatch.StartNew();
        long totalRead = 0;

        await using (var input = await resp.Content.ReadAsStreamAsync(ct))
        {
            // FileMode.Create truncates any .part left by an earlier run, and FileShare.None keeps
            // other processes from opening it while it is written.
            await using (var output = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, useAsync: true))
            {
                var buffer = new byte[128 * 1024];
                int read;
                var lastReport = DateTime.UtcNow;

                while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;

                    var now = DateTime.UtcNow;
                    // Throttles redraws to one per 250 ms; for example, 128 KB chunks arriving at
                    // 10 MB/s would otherwise redraw about 80 times a second.
                    if ((now - lastReport).TotalMilliseconds >= 250)
                    {
                        lastReport = now;
                        RenderProgress(totalRead, total, sw.Elapsed);
                    }
                }

                await output.FlushAsync(ct);
            }
        }

        // The final draw shows the full byte count even if the last throttle window skipped it;
        // WriteLine then moves past the line that \r kept overwriting.
        RenderProgress(totalRead, total, sw.Elapsed);
        Console.WriteLine();

        // The move happens only after both streams are disposed, so the .part file is closed when
        // it is renamed.
        await ReplaceWithRetryAsync(tempPath, destPath, ct);
    }

    // Replace file with retries (avoids AV/timing issues)
    private static async Task ReplaceWithRetryAsync(string sourceTemp, string dest, CancellationToken ct)
    {
        // Each failed attempt that throws IOException waits for its delay and tries again; the
        // filter lets the last attempt's IOException propagate to the caller, and other
        // exceptions, such as UnauthorizedAccessException, escape at once.
        int[] delaysMs = { 100, 250, 500, 1000, 1500 };
        for (int i = 0; i < delaysMs.Length; i++)
        {
            try
            {
                if (File.Exists(dest))
                {
                    // Clearing a read-only attribute lets File.Delete succeed; failures here are
                    // ignored because Delete reports the real error.
                    try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
                    File.Delete(dest);
                }
                File.Move(sourceTemp, dest);
                return;
            }
            catch (IOException) when (i < delaysMs.Length - 1)
            {
                await Task.Delay(delaysMs[i], ct);
            }
        }

        if (File.Exists(dest))
        {
            try { File.SetAttributes(dest, FileAttributes.Normal); } catch { }
            File.Delete(dest);
        }
        File.Move(sourceTemp, dest);
    }

    private static void RenderProgress(long downloaded, long? total, TimeSpan elapsed)
    {
        // Average speed since the download began, not that of the latest chunk; it is zero at the
        // start, so nothing is divided by zero elapsed time.
        double speed = downloaded > 0 && elapsed.TotalSeconds > 0 ? downloaded / elapsed.TotalSeconds : 0;
        var speedStr = FormatSize(speed) + "/s";
        var downStr = FormatSize(downloaded);

        if (total.HasValue && total.Value > 0)
        {
            // Example: 45 MB of 100 MB gives 45.0%, and filled = Math.Round(13.5) = 14, so 14 '#'
            // and 16 '-'; Min and Max keep the bar 30 wide if more than the total arrives.
            double percent = downloaded * 100.0 / total.Value;
            long remain = Math.Max(0, total.Value - downloaded);
            // NaN marks an unknown ETA while speed is zero, and the text then shows "ETA --".
            double etaSec = speed > 0 ? remain / speed : double.NaN;

            string totalStr = FormatSize(total.Value);
            string etaStr = double.IsNaN(etaSec) ? "ETA --" : "ETA " + FormatTime(TimeSpan.FromSeconds(etaSec));

            const int barW = 30;
            int filled = (int)Math.Round(percent / 100.0 * barW);
            var bar = "[" + new string('#', Math.Min(barW, filled)) + new string('-', Math.Max(0, barW - filled)) + "]";

            // The leading \r returns to the start of the line to overwrite the previous draw, and
            // the trailing spaces erase what is left of a longer previous line.
            Console.Write($"\rProgress: {bar} {percent,5:F1}%  {downStr} / {totalStr}  {speedStr}  {etaStr}   ");
        }
        else
        {
            Console.Write($"\rProgress: {downStr}  {speedStr}   ");
        }
    }

    // Scan filenames for yyyy-MM-dd and return (min, max)
    private static (DateTime min, DateTime max)? GetDateRangeFromNames(string root)
    {
        DateTime? min = null, max = null;
        if (!Directory.Exists(root)) return null;

        foreach (var entry in Directory.EnumerateFileSystemEntries(root, "*", SearchOption.AllDirectories))
        {
            // Directories are enumerated too, so a folder named like a date also counts; only
            // names that are exactly yyyy-MM-dd parse, and any extra character makes the parse
            // fail.
            var name = Path.GetFileNameWithoutExtension(entry);
            if (DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            {
                // A comparison with a null DateTime? is false, so the explicit null check is what
                // records the first match.
                if (min is null || d < min) min = d;
                if (max is null || d > max) max = d;
            }
        }
        // Both values are set on the same first match, so they are either both null or both set.
        return (min is not null && max is not null) ? (min.Value, max.Value) : null;
    }

    private static string FormatSize(double bytes)
    {
        string[] unit = { "B", "KB", "MB", "GB", "TB" };
        double v = bytes; int i = 0;
        // Divides by 1024 until the value drops below 1024 or reaches TB; for example, 1,572,864
        // bytes becomes 1536 KB and then 1.5 MB.
        while (v >= 1024 && i < unit.Length - 1) { v /= 1024; i++; }
        return $"{v:F1} {unit[i]}";
    }

    private static string FormatTime(TimeSpan ts)
    {
        // TotalHours keeps counting past a day, so 26 hours shows as 26h rather than the 2 that
        // ts.Hours would give.
        if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}h {ts.Minutes}m {ts.Seconds}s";
        if (ts.TotalMinutes >= 1) return $"{ts.Minutes}m {ts.Seconds}s";
        return $"{Math.Max(0, ts.Seconds)}s";
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because cleanup is best effort and must not interrupt the caller.
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }
}
