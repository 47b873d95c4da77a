using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace DbTools.Providers;

/// <summary>Compression around backup output and restore input, and the backup file's checksum.</summary>
public static class BackupStreams
{
    /// <summary>SHA-256 of what went through Wrap, for outputs that can't be read back.</summary>
    private static readonly ConditionalWeakTable<Stream, IncrementalHash> Written = new();

    /// <summary>
    /// The stream to write the backup through (gzip or not). It hashes the bytes it passes to
    /// the output, for ComputeSha256Async on a write-only output.
    /// </summary>
    public static Stream Wrap(BackupCompression compression, Stream output)
    {
        var tee = new HashingStream(output);
        Written.AddOrUpdate(output, tee.Hash);
        return compression == BackupCompression.Gzip ? new FinishableGZipStream(tee) : tee;
    }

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

    /// <summary>
    /// Lower-case hex SHA-256 of the output from offset to its end. An output that can't be read
    /// back (the write-only backup file) gives the hash of all that Wrap wrote to it.
    /// </summary>
    public static async Task<string> ComputeSha256Async(Stream output, long offset, CancellationToken ct)
    {
        await output.FlushAsync(ct);
        if (!(output.CanRead && output.CanSeek) && Written.TryGetValue(output, out var written))
            return Convert.ToHexStringLower(written.GetCurrentHash());
        output.Position = offset;
        var hash = await SHA256.HashDataAsync(output, ct);
        return Convert.ToHexStringLower(hash);
    }

    /// <summary>Writes through to the output and hashes what it writes; leaves the output open.</summary>
    private sealed class HashingStream(Stream output) : Stream
    {
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public override void Write(byte[] buffer, int offset, int count)
        {
            output.Write(buffer, offset, count);
            Hash.AppendData(buffer, offset, count);
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
        {
            await output.WriteAsync(buffer, ct);
            Hash.AppendData(buffer.Span);
        }

        public override void Flush() => output.Flush();
        public override Task FlushAsync(CancellationToken ct) => output.FlushAsync(ct);
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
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
