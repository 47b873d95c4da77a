using System.IO.Compression;
using System.Security.Cryptography;

namespace DbTools.Providers;

/// <summary>Compression around backup output and restore input, and the backup file's checksum.</summary>
public static class BackupStreams
{
    /// <summary>The stream to write the backup through (gzip or not); leaves the output open.</summary>
    public static Stream Wrap(BackupCompression compression, Stream output) =>
        compression == BackupCompression.Gzip ? new FinishableGZipStream(output) : output;

    /// <summary>The stream to read the backup from; the input itself when not compressed.</summary>
    public static Stream Unwrap(BackupCompression compression, Stream input) =>
        compression == BackupCompression.Gzip ? new GZipStream(input, CompressionMode.Decompress, leaveOpen: true) : input;

    /// <summary>
    /// Writes the gzip trailer and leaves the output open; a later flush or dispose of the wrapper
    /// does nothing. An uncompressed stream is only flushed.
    /// </summary>
    public static async Task FinalizeGzipAsync(Stream stream, CancellationToken ct)
    {
        if (stream is FinishableGZipStream gz) await gz.FinishAsync();
        else await stream.FlushAsync(ct);
    }

    /// <summary>Lower-case hex SHA-256 of the output from offset to its end.</summary>
    public static async Task<string> ComputeSha256Async(Stream output, long offset, CancellationToken ct)
    {
        await output.FlushAsync(ct);
        output.Position = offset;
        var hash = await SHA256.HashDataAsync(output, ct);
        return Convert.ToHexStringLower(hash);
    }

    private sealed class FinishableGZipStream(Stream output) : GZipStream(output, CompressionLevel.Optimal, leaveOpen: true)
    {
        private bool _finished;

        public async Task FinishAsync()
        {
            if (_finished) return;
            await DisposeAsync();
            _finished = true;
        }

        public override void Flush() { if (!_finished) base.Flush(); }
        public override Task FlushAsync(CancellationToken ct) => _finished ? Task.CompletedTask : base.FlushAsync(ct);
    }
}
