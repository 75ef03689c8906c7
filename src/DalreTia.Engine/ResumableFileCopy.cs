/*
 * Copies one file and resumes from a partial destination whose bytes match the start of the
 * source. IO and access errors are retried with growing waits between attempts. The result is the
 * number of bytes reused from the earlier partial copy.
 */
namespace DalreTia.Engine;

internal static class ResumableFileCopy
{
    private const int BufferSize = 1024 * 1024;

    public static async Task<long> CopyWithRetriesAsync(
        string source,
        string destination,
        int maximumRetries,
        CancellationToken cancellationToken)
    {
        Exception? finalError = null;
        // Zero retries means one attempt. A negative value runs no attempts and throws with no
        // inner error.
        var attempts = maximumRetries + 1;
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (attempt > 0)
            {
                // The waits are 1, 3 and 10 seconds, then 20 and 25, then 30 from the sixth retry
                // on.
                var waitSeconds = attempt switch
                {
                    1 => 1,
                    2 => 3,
                    3 => 10,
                    _ => Math.Min(30, attempt * 5),
                };
                await Task.Delay(TimeSpan.FromSeconds(waitSeconds), cancellationToken);
            }

            try
            {
                return await CopyOnceAsync(source, destination, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                finalError = exception;
            }
        }

        throw new IOException(
            $"Copy failed after {attempts} attempt(s): {finalError?.Message ?? "unknown read or write error"}",
            finalError);
    }

    private static async Task<long> CopyOnceAsync(
        string source,
        string destination,
        CancellationToken token)
    {
        var destinationDirectory = Path.GetDirectoryName(destination)!;
        Directory.CreateDirectory(destinationDirectory);

        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read,
            BufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // OpenOrCreate keeps an earlier partial copy for resuming, and FileShare.None keeps other
        // writers out while copying.
        await using var output = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite,
            FileShare.None, BufferSize, FileOptions.WriteThrough | FileOptions.Asynchronous);
        var resumedBytes = output.Length;
        // A partial copy that is longer than the source or differs from it is cut to zero. For a 4
        // MiB matching prefix of a 10 MiB source, copying starts at 4,194,304.
        if (resumedBytes > input.Length || (resumedBytes > 0 && !await PrefixMatchesAsync(input, output, resumedBytes, token)))
        {
            output.SetLength(0);
            resumedBytes = 0;
        }

        // The prefix check moved both positions, so they are set again here.
        input.Position = resumedBytes;
        output.Position = resumedBytes;
        await input.CopyToAsync(output, BufferSize, token);
        await output.FlushAsync(token);
        // FlushAsync empties the stream buffer, then Flush(true) asks the OS to write to disk.
        output.Flush(flushToDisk: true);

        return resumedBytes;
    }

    private static async Task<bool> PrefixMatchesAsync(
        FileStream source,
        FileStream partial,
        long length,
        CancellationToken token)
    {
        // Bytes are compared from the start in 1 MiB chunks; a shorter final chunk covers what
        // remains.
        source.Position = 0;
        partial.Position = 0;
        var sourceBuffer = new byte[BufferSize];
        var partialBuffer = new byte[BufferSize];
        var remaining = length;
        while (remaining > 0)
        {
            var wanted = (int)Math.Min(BufferSize, remaining);
            var sourceRead = await source.ReadAtLeastAsync(
                sourceBuffer.AsMemory(0, wanted),
                wanted,
                throwOnEndOfStream: false,
                token);
            var partialRead = await partial.ReadAtLeastAsync(
                partialBuffer.AsMemory(0, wanted),
                wanted,
                throwOnEndOfStream: false,
                token);
            // A short read means one file ended early, so the prefix cannot match.
            if (sourceRead != wanted || partialRead != wanted ||
                !sourceBuffer.AsSpan(0, wanted).SequenceEqual(partialBuffer.AsSpan(0, wanted)))
            {
                return false;
            }

            remaining -= wanted;
        }

        return true;
    }
}
