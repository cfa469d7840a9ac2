/*
 * Buffers payloads as individual .bin files in a directory and later replays them in batches
 * through a caller-supplied ingest delegate. Enqueue writes one file per payload, and FlushAsync
 * reads the oldest files first. A file is deleted only after the delegate returns true. The first
 * false result or exception stops the batch and leaves the remaining files for a later flush. A
 * semaphore lets only one flush run at a time.
 */
using Microsoft.Extensions.Logging;

namespace DraraTra.Agent.Core.Adx;

public sealed class AdxOfflineStore
{
    private readonly SemaphoreSlim _flushLock = new(1, 1);
    private readonly string _directory;
    private readonly int _batchSize;
    private readonly ILogger _logger;

    public AdxOfflineStore(string directory, int batchSize, ILogger logger)
    {
        _directory = directory;
        // A batch size of 0 or -5 becomes 1, so each flush tries at least one file.
        _batchSize = Math.Max(1, batchSize);
        _logger = logger;
    }

    public void Enqueue(byte[] payload)
    {
        try
        {
            Directory.CreateDirectory(_directory);
            // The fixed-width timestamp makes ordinal name order match write order. The GUID keeps
            // two payloads written in the same millisecond from colliding.
            var fileName = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.bin";
            var filePath = Path.Combine(_directory, fileName);
            File.WriteAllBytes(filePath, payload);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to write ADX offline payload.");
        }
    }

    public int CountPending()
    {
        if (!Directory.Exists(_directory))
        {
            return 0;
        }

        try
        {
            // Any enumeration error is reported as zero pending rather than thrown.
            return Directory.EnumerateFiles(_directory, "*.bin").Count();
        }
        catch
        {
            return 0;
        }
    }

    public async Task FlushAsync(Func<Stream, CancellationToken, Task<bool>> ingestAsync, CancellationToken cancellationToken)
    {
        // With a zero timeout, a second caller returns at once while another flush is running.
        if (!await _flushLock.WaitAsync(0, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            if (!Directory.Exists(_directory))
            {
                return;
            }

            var files = Directory
                .EnumerateFiles(_directory, "*.bin")
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(_batchSize)
                .ToList();

            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    bool success;
                    using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        success = await ingestAsync(stream, cancellationToken).ConfigureAwait(false);
                    }

                    if (!success)
                    {
                        // Stopping here keeps this file, and files queued after it are not
                        // replayed ahead of it.
                        return;
                    }

                    // The stream is already disposed, so its open handle does not block the
                    // delete.
                    File.Delete(file);
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Failed to replay ADX offline payload.");
                    return;
                }
            }
        }
        finally
        {
            // Only reached after the lock was acquired, because the early return happens before
            // the try.
            _flushLock.Release();
        }
    }
}
