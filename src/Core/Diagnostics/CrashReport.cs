/*
 * Gathers failure details in one profile folder and turns them into text for the user. AppendLog
 * adds every entry to a size-capped log. SavePending stores one full report from BuildReport, and
 * TryReadPending returns it on a later start unless it is over 14 days old or reports are muted.
 * Summarize parses that report back into a banner line, so it relies on the labels BuildReport
 * writes. ClearPending or SuppressReports then drop the report, and the latter also mutes reports
 * for seven days. Methods that touch files catch their own errors.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Text;
using Renci.SshNet.Common;

namespace TermitMc.Core.Diagnostics;

/// <summary>
/// Понятный отчёт об ошибке для пользователя. Отчёт собирается одним
/// куском, его можно скопировать в буфер и отправить разработчику.
///
/// Ошибки, не указывающие на сбои программы (сеть, таймаут, отмена), сюда не
/// попадают: о них пользователь и так знает, а журнал только засоряется.
/// </summary>
public static class CrashReport
{
    /// <summary>
    /// Папка программы в профиле. Сюда же пишется журнал и маркер последнего
    /// сбоя.
    /// </summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TermitMc");

    /// <summary>
    /// Полный журнал всех зафиксированных ошибок.
    /// </summary>
    public static string LogPath => Path.Combine(DataDir, "crash.log");

    /// <summary>
    /// Отчёт о последней фатальной ошибке. Лежит с момента сбоя до
    /// первого запуска после него. Удаляется как только пользователь
    /// отправляет его или отказывается.
    /// </summary>
    public static string PendingPath => Path.Combine(DataDir, "last_crash.txt");

    /// <summary>
    /// Маркер "не показывать отчёты неделю". Создаётся по нажатию на
    /// "Не спрашивать неделю", удаляется по истечении срока.
    /// </summary>
    public static string SuppressPath => Path.Combine(DataDir, "crash-report.suppressed");

    /// <summary>
    /// Ошибки, которые ни при каких условиях не являются сбоем программы:
    /// нет сети, таймаут, отказ доступа, проблемы с ключом или паролем.
    /// </summary>
    private static readonly Type[] OperationalTypes =
    {
        typeof(SocketException),
        typeof(TimeoutException),
        typeof(OperationCanceledException),
        typeof(IOException),
        typeof(UnauthorizedAccessException),
        typeof(ObjectDisposedException),
        typeof(System.Net.WebException),
        typeof(HttpRequestException),
        typeof(Win32Exception),
        typeof(AuthenticationException),
        typeof(SshException),
    };

    /// <summary>
    /// Ловит и вложенные ошибки: ошибку разворачивают по цепочке и сверяют с
    /// этим списком.
    /// </summary>
    public static bool IsOperational(Exception? exception)
    {
        if (exception == null)
        {
            return false;
        }

        // IsInstanceOfType matches subclasses too, so FileNotFoundException counts through
        // IOException and TaskCanceledException through OperationCanceledException.
        if (OperationalTypes.Any(t => t.IsInstanceOfType(exception)))
        {
            return true;
        }

        // An AggregateException with children is judged by them alone, so one holding an
        // InvalidOperationException and a SocketException returns true. One with an empty list
        // falls through to the InnerException check.
        if (exception is AggregateException aggregate && aggregate.InnerExceptions?.Count > 0)
        {
            return aggregate.InnerExceptions.Any(IsOperational);
        }

        return exception.InnerException != null && IsOperational(exception.InnerException);
    }

    /// <summary>
    /// Цепочка вложенных ошибок в одну строку, чтобы был виден не только
    /// внешний слой.
    /// </summary>
    public static string Describe(Exception? exception)
    {
        if (exception == null)
        {
            return "Неизвестная ошибка.";
        }

        var parts = new List<string>();
        // Only InnerException is followed, so of an AggregateException's children just the first
        // is described.
        for (Exception? ex = exception; ex != null; ex = ex.InnerException)
        {
            var text = ex.Message?.Trim();
            // Messages are trimmed and exact repeats are dropped, since wrappers often copy their
            // cause's text. "Connect failed" over "Connect failed" over "Timed out" gives "Connect
            // failed — Timed out"; if no message is left, the type name is returned.
            if (!String.IsNullOrEmpty(text) && !parts.Contains(text, StringComparer.Ordinal))
            {
                parts.Add(text);
            }
        }

        return parts.Count > 0 ? String.Join(" — ", parts) : exception.GetType().Name;
    }

    /// <summary>
    /// Полный отчёт для копирования в буфер. В нём то, без чего невозможно
    /// воспроизвести сбой: версия программы, окружение и полный текст ошибки
    /// с вложенными причинами.
    /// </summary>
    public static string BuildReport(string source, Exception? exception, string? logPath = null)
    {
        var assembly = Assembly.GetEntryAssembly()?.GetName();

        var builder = new StringBuilder();
        builder.AppendLine("=== TermitMc — отчёт об ошибке ===");
        builder.AppendLine($"Когда      : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"Откуда     : {source}");
        builder.AppendLine($"Программа  : {assembly?.Name} {assembly?.Version}");
        builder.AppendLine($"Система    : {RuntimeInformation.OSDescription}");
        builder.AppendLine($"Среда      : {RuntimeInformation.FrameworkDescription}");
        builder.AppendLine($"Процессор  : {RuntimeInformation.OSArchitecture}, {Environment.ProcessorCount} ядер, {(Environment.Is64BitProcess ? "x64" : "x86")}");

        if (exception != null)
        {
            // Summarize finds the type by the "Тип" label and the message on the line right after
            // the "--- Текст ---" marker, so these labels and this line order must stay as they
            // are.
            builder.AppendLine($"Тип        : {exception.GetType().FullName}");
            builder.AppendLine();
            builder.AppendLine("--- Текст ---");
            builder.AppendLine(Describe(exception));
            builder.AppendLine();
            builder.AppendLine("--- Подробности ---");
            builder.AppendLine(exception.ToString());
        }

        if (!String.IsNullOrEmpty(logPath))
        {
            builder.AppendLine();
            builder.AppendLine($"Журнал     : {logPath}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Короткая выжимка для баннера: тип ошибки и суть.
    /// </summary>
    public static string Summarize(string report)
    {
        var lines = report.Split('\n');
        var typeLine = lines.FirstOrDefault(l => l.StartsWith("Тип", StringComparison.OrdinalIgnoreCase));
        var detailsIndex = Array.FindIndex(lines, l => l.Contains("--- Текст ---", StringComparison.Ordinal));

        // Splits at the first colon only, so "Тип        : System.IO.IOException" gives
        // "System.IO.IOException".
        var type = typeLine?.Split(':', 2).LastOrDefault()?.Trim();
        // FindIndex returns -1 when the marker is missing, so Skip(0) scans from the top and the
        // header line becomes the text. The fallback after ?? applies only when no non-blank line
        // follows the marker.
        var text = lines.Skip(detailsIndex + 1).FirstOrDefault(l => !String.IsNullOrWhiteSpace(l))?.Trim()
                   ?? lines.FirstOrDefault(l => !String.IsNullOrWhiteSpace(l))?.Trim();

        return String.Join(" — ", new[] { type, text }.Where(s => !String.IsNullOrEmpty(s)).Take(2));
    }

    /// <summary>
    /// Предел размера журнала: при превышении лимита старый уезжает в .1.
    /// </summary>
    private const long MaxLogBytes = 2 * 1024 * 1024;

    /// <summary>
    /// The size is checked before each append, so the log can end one entry over 2 MiB (2,097,152
    /// bytes). The old .1 is deleted first because File.Move will not overwrite, which leaves at
    /// most two files. Any failure leaves the log in place, and appending goes on.
    /// </summary>
    private static void RotateLogIfHuge()
    {
        try
        {
            var info = new FileInfo(LogPath);
            if (!info.Exists || info.Length <= MaxLogBytes)
            {
                return;
            }

            var prev = LogPath + ".1";
            if (File.Exists(prev))
            {
                File.Delete(prev);
            }

            File.Move(LogPath, prev);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Creates the folder and rotates before writing "[time] source", the exception text and a
    /// blank line; a null exception leaves its line empty. Returns the log path, or a placeholder
    /// message in its place when the write fails.
    /// </summary>
    public static string AppendLog(string source, object? exception)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            RotateLogIfHuge();
            File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}\n{exception}\n\n");
            return LogPath;
        }
        catch
        {
            return "(не удалось записать журнал)";
        }
    }

    /// <summary>
    /// Overwrites any earlier report, so only the latest fatal error waits; write failures are
    /// ignored.
    /// </summary>
    public static void SavePending(string source, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(DataDir);
            File.WriteAllText(PendingPath, BuildReport(source, exception, LogPath), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns true only for an existing, non-blank report written in the last 14 days while no
    /// muting is active; a stale file is left on disk. On false, report may still hold whitespace
    /// read from the file, so go by the return value.
    /// </summary>
    public static bool TryReadPending(out string report)
    {
        report = "";
        try
        {
            if (!File.Exists(PendingPath) || new FileInfo(PendingPath).LastWriteTime < DateTime.Now.AddDays(-14))
            {
                return false;
            }

            if (IsSuppressed())
            {
                return false;
            }

            report = File.ReadAllText(PendingPath, Encoding.UTF8);
            return !String.IsNullOrWhiteSpace(report);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Отчёт обработан — удалить маркер.
    /// </summary>
    public static void ClearPending()
    {
        TryDelete(PendingPath);
    }

    /// <summary>
    /// Не показывать отчёты ошибок в течение недели.
    /// </summary>
    public static void SuppressReports()
    {
        TryDelete(PendingPath);
        try
        {
            Directory.CreateDirectory(DataDir);
            // Stores the moment muting ends, seven days ahead, in round-trip "O" format.
            File.WriteAllText(
                SuppressPath,
                DateTime.Now.AddDays(7).ToString("O"),
                Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static bool IsSuppressed()
    {
        try
        {
            if (!File.Exists(SuppressPath))
            {
                return false;
            }

            // A missing, unreadable or malformed marker counts as not muted, through the catch. An
            // expired marker is not removed here; it just compares as past.
            var until = DateTime.Parse(File.ReadAllText(SuppressPath).Trim());
            return DateTime.Now < until;
        }
        catch
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}
