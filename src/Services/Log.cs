/*
 * Formats each message with its level, local timestamp, caller file name, line and member. Under a
 * single lock it then writes the message to Rhino's debug output and to addon.log in a per-OS user
 * folder. The file is opened lazily on the first write, and a failed open is remembered so later
 * writes skip the file instead of retrying. Shutdown closes the file and clears that flag, so the
 * next write opens it again.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rhino.Runtime;

namespace Daltedor.Rhino.Services;

// Writes to Rhino's debug stream and to a per-user log file; never throws.
internal static class Log
{
    private static readonly object Gate = new object();
    private static StreamWriter? _file;
    private static bool _fileOpenAttempted;

    /// <summary>
    /// The caller attributes fill in file, line and member, so callers pass only the message.
    /// </summary>
    public static void Info(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string fn = "")
    {
        Write("INFO", message, file, line, fn);
    }

    public static void Warn(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string fn = "")
    {
        Write("WARN", message, file, line, fn);
    }

    public static void Error(string message, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0, [CallerMemberName] string fn = "")
    {
        Write("ERROR", message, file, line, fn);
    }

    private static void Write(string level, string message, string file, int line, string fn)
    {
        var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
        var formatted = $"[DALTEDOR][{level}] {timestamp} {Path.GetFileName(file)}:{line} {fn}(): {message}";
        // The lock covers both outputs and the lazy-open state; each output has its own empty
        // catch, so a failure in one does not skip the other.
        lock (Gate)
        {
            try
            {
                WriteToHostStream(formatted);
            }
            catch
            {
            }
            try
            {
                EnsureFile()?.WriteLine(formatted);
                // Flushing after each line keeps the file current even if Shutdown is never
                // called.
                _file?.Flush();
            }
            catch
            {
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteToHostStream(string formatted)
    {
        HostUtils.DebugString(formatted + Environment.NewLine);
    }

    private static StreamWriter? EnsureFile()
    {
        // After the first attempt, success or failure, the cached writer is returned, and it may
        // be null.
        if (_fileOpenAttempted)
        {
            return _file;
        }
        _fileOpenAttempted = true;
        try
        {
            var directory = LogDirectory();
            Directory.CreateDirectory(directory);
            _file = new StreamWriter(Path.Combine(directory, "addon.log"), append: true);
        }
        catch
        {
            _file = null;
        }
        return _file;
    }

    private static string LogDirectory()
    {
        // macOS uses ~/Library/Logs/DaltedorAddon, Windows uses
        // LocalApplicationData/DaltedorAddon, and any other OS uses ~/.daltedor.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Logs", "DaltedorAddon");
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaltedorAddon");
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".daltedor");
    }

    public static void Shutdown()
    {
        lock (Gate)
        {
            _file?.Flush();
            _file?.Dispose();
            _file = null;
            _fileOpenAttempted = false;
        }
    }
}
