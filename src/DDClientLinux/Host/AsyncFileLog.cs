using System.Collections.Concurrent;

namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>
/// The log file: callers queue lines and one background thread appends them to
/// <c>&lt;dir&gt;/&lt;name&gt;.log</c>, each with its date and time, so a slow disk never holds up
/// the caller.
/// </summary>
internal static class AsyncFileLog
{
    static readonly BlockingCollection<string> s_queue = new();
    static Thread? s_writer;

    public static void Start(string dir, string name)
    {
        if (s_writer is not null) return;
        var path = Path.Combine(dir, name + ".log");
        s_writer = new Thread(() => Drain(dir, path)) { IsBackground = true, Name = "AsyncFileLog" };
        s_writer.Start();
    }

    /// <summary>Lines written before Start wait in the queue; lines after Shutdown are dropped.</summary>
    public static void Write(string line)
    {
        try { s_queue.Add($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}"); }
        catch (InvalidOperationException) { }
    }

    /// <summary>Stops taking lines and waits at most <paramref name="ms"/> for the queued ones.</summary>
    public static void Shutdown(int ms)
    {
        s_queue.CompleteAdding();
        s_writer?.Join(ms);
    }

    static void Drain(string dir, string path)
    {
        StreamWriter? file = null;
        try
        {
            Directory.CreateDirectory(dir);
            file = new StreamWriter(path, append: true) { AutoFlush = false };
        }
        catch (Exception e) { Console.Error.WriteLine($"[LOG] ⚠ cannot write {path}: {e.Message} — the log goes to stdout only."); }

        foreach (var line in s_queue.GetConsumingEnumerable())
        {
            if (file is null) continue;
            try
            {
                file.WriteLine(line);
                // Flushed whenever the queue runs dry, so a crash loses at most the last burst.
                if (s_queue.Count == 0) file.Flush();
            }
            catch { }
        }
        try { file?.Dispose(); } catch { }
    }
}
