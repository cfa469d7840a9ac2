/*
 * Writes log lines to a file that is opened on first use and reopened under a new name when the
 * hourly or daily period changes. Options are read through the delegate on every write, so a
 * changed path or mode takes effect at the next line. One lock covers writing, rolling and
 * disposal. After each roll, rolled files older than the retention period are deleted.
 */
namespace DraraTra.Agent.Core.Logging;

internal sealed class FileLogWriter : IDisposable
{
    private readonly Func<FileLoggerOptions> _getOptions;
    private StreamWriter? _writer;
    private readonly object _lockObj = new();
    /// <summary>
    /// Start of the period the open file belongs to. With RollingMode None the key is always
    /// MinValue, so the file is opened once and never rolled.
    /// </summary>
    private DateTime _currentRollUtc = DateTime.MinValue;

    public FileLogWriter(Func<FileLoggerOptions> getOptions)
    {
        _getOptions = getOptions;
    }

    public void WriteLine(string line)
    {
        lock (_lockObj)
        {
            EnsureWriter();
            _writer!.WriteLine(line);
            _writer.Flush();
        }
    }

    private void EnsureWriter()
    {
        var opt = _getOptions();

        var now = DateTime.UtcNow;
        // Example: with Hourly, a write at 14:37 UTC gives a key of 14:00 that day. A write at
        // 15:02 gives 15:00, which differs and forces a new file.
        var rollKey = opt.RollingMode switch
        {
            FileRollingMode.Hourly => new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc),
            FileRollingMode.Daily => now.Date,
            _ => DateTime.MinValue
        };

        if (_writer is null || rollKey != _currentRollUtc)
        {
            _writer?.Dispose();
            _writer = null;

            var path = opt.LogFilePath;
            if (opt.RollingMode != FileRollingMode.None)
            {
                var dir = Path.GetDirectoryName(path) ?? ".";
                var nameNoExt = Path.GetFileNameWithoutExtension(path);
                var ext = Path.GetExtension(path);
                var stamp = opt.RollingMode switch
                {
                    FileRollingMode.Hourly => now.ToString("yyyyMMdd_HH"),
                    FileRollingMode.Daily => now.ToString("yyyyMMdd"),
                    _ => "log"
                };

                // The period stamp goes between name and extension, so agent.log with Daily
                // becomes agent.<yyyyMMdd>.log in the same folder.
                path = Path.Combine(dir, $"{nameNoExt}.{stamp}{ext}");
            }

            var targetDir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(targetDir))
                Directory.CreateDirectory(targetDir);

            // FileShare.ReadWrite lets other processes open the file for reading or writing while
            // this writer holds it.
            var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            _writer = new StreamWriter(fs) { AutoFlush = true };
            _currentRollUtc = rollKey;

            // Retention runs only when a file is opened, not on every write, and is skipped when
            // RetainDays is zero or negative.
            if (opt.RollingMode != FileRollingMode.None && opt.RetainDays > 0)
                TryApplyRetention(opt);
        }
    }

    /// <summary>
    /// Looks for files matching name.*ext in the log folder and deletes those last written before
    /// now minus RetainDays. Any exception, such as a file still in use, is swallowed so that
    /// logging goes on.
    /// </summary>
    private static void TryApplyRetention(FileLoggerOptions opt)
    {
        try
        {
            var dir = Path.GetDirectoryName(opt.LogFilePath);
            if (string.IsNullOrEmpty(dir))
                dir = ".";
            var nameNoExt = Path.GetFileNameWithoutExtension(opt.LogFilePath);
            var ext = Path.GetExtension(opt.LogFilePath);
            var cutoff = DateTime.UtcNow.AddDays(-opt.RetainDays);

            foreach (var file in Directory.EnumerateFiles(dir, $"{nameNoExt}.*{ext}"))
            {
                var fi = new FileInfo(file);
                if (fi.LastWriteTimeUtc < cutoff)
                    fi.Delete();
            }
        }
        catch
        {
            // ignore retention errors
        }
    }

    public void Dispose()
    {
        lock (_lockObj)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
