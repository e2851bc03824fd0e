using System.Net;
using System.Text;
using System.Windows;

namespace FtpBuilder;

/// <summary>
/// The app's log, logs/app.log in the data folder, and its crash reports in logs/crash. Each write
/// opens, appends and closes the file, so no handle is held and a deleted folder only loses lines:
/// nothing here throws.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();

    /// <summary>Empty until Init; then &lt;data&gt;/logs.</summary>
    public static string Folder { get; private set; } = "";

    public static string Version => typeof(Log).Assembly.GetName().Version?.ToString(3) ?? "1";

    private static string LogFile => Path.Combine(Folder, "app.log");
    private static string CrashFolder => Path.Combine(Folder, "crash");

    public static void Init(string dataDir)
    {
        Folder = Path.Combine(dataDir, "logs");
        try { Directory.CreateDirectory(Folder); }
        catch (Exception) { /* the log stays silent */ }
    }

    public static void Info(string text) => Write("INFO  " + text);

    public static void Error(string text, Exception e) => Write($"ERROR {text}: {e}");

    /// <summary>Logs the error and keeps a report in logs/crash, offered or sent at the next start.</summary>
    public static void Crash(Exception e, bool terminating = false)
    {
        Error(terminating ? "Crash, the app ends" : "Crash", e);
        if (Folder.Length == 0) return;
        try
        {
            Directory.CreateDirectory(CrashFolder);
            File.WriteAllText(Path.Combine(CrashFolder, $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.txt"), Report(e.ToString()));
        }
        catch (Exception) { /* never throws */ }
    }

    /// <summary>
    /// Sends the kept crash reports: without asking when AutoSendReports is on, else after a yes.
    /// Sent and declined reports are deleted; a failed send keeps the rest for the next start.
    /// </summary>
    public static async Task OfferPendingReports(Window? owner = null)
    {
        try
        {
            if (Folder.Length == 0 || !Directory.Exists(CrashFolder)) return;
            var files = Directory.GetFiles(CrashFolder, "*.txt");
            if (files.Length == 0) return;
            if (!Core.Settings.AutoSendReports)
            {
                string text = L.T("FTPBuilder ran into an unexpected error last time. Send a report to the developer?") + "\n\n"
                    + L.T("The report contains the error, the app's recent log (devices, rides, sync events) and the app and Windows versions. It does not contain passwords or your e-mail address. You can switch on automatic sending in Profile.");
                var answer = owner is null
                    ? MessageBox.Show(text, "FTPBuilder", MessageBoxButton.YesNo, MessageBoxImage.Question)
                    : MessageBox.Show(owner, text, "FTPBuilder", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    foreach (var file in files) File.Delete(file);
                    return;
                }
            }
            foreach (var file in files)
            {
                await SendAsync("crash", File.ReadAllText(file));
                File.Delete(file);
            }
        }
        catch (Exception e) { Error("Crash reports could not be sent", e); }
    }

    /// <summary>Sends the recent log with a note; returns the report id to quote. Throws on failure.</summary>
    public static Task<string> SendLogAsync(string note) => SendAsync("log", Report(note));

    /// <summary>The log and the crash reports hold ride details: they go with the account.</summary>
    public static void ClearAccountData()
    {
        lock (Gate)
        {
            try
            {
                if (Folder.Length == 0) return;
                File.Delete(LogFile);
                if (Directory.Exists(CrashFolder)) Directory.Delete(CrashFolder, true);
            }
            catch (Exception) { /* never throws */ }
        }
    }

    private static void Write(string line)
    {
        if (Folder.Length == 0) return;
        lock (Gate)
        {
            try { File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}"); }
            catch (Exception) { /* never throws */ }
        }
    }

    /// <summary>The versions, the text and the last 200 lines of the log.</summary>
    private static string Report(string text)
    {
        string recent = "";
        lock (Gate)
        {
            try { if (File.Exists(LogFile)) recent = string.Join(Environment.NewLine, File.ReadLines(LogFile).TakeLast(200)); }
            catch (Exception) { /* a report without the log */ }
        }
        return new StringBuilder()
            .AppendLine($"FTPBuilder {Version}, {Environment.OSVersion}, {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
            .AppendLine(text).AppendLine("--- recent log ---").Append(recent).ToString();
    }

    private static async Task<string> SendAsync(string kind, string text)
    {
        try
        {
            // POST /reports {kind, text, version} -> {id}
            var reply = await Core.Account.RequestAsync(HttpMethod.Post, "/reports", new { kind, text, version = Version });
            return reply.GetProperty("id").ToString();
        }
        catch (HttpRequestException e) when (e.StatusCode is { } status)
        {
            // Callers show HttpRequestException as "no connection": a refusal needs its own text.
            throw new InvalidOperationException(status == HttpStatusCode.TooManyRequests ? "Too many reports – try again later" : e.Message, e);
        }
    }
}
