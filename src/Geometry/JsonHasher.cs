/*
 * Computes a SHA-256 digest of a value's JSON serialization without building the JSON text:
 * ComputeHash serializes straight into a write-only stream that feeds every written chunk into an
 * incremental hash, then returns the digest as hex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Geometry;

internal static class JsonHasher
{
    public static string ComputeHash<TValue>(TValue value, JsonSerializerOptions options)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var stream = new HashWriteStream(hash);
        // The digest may only be taken after serialization finishes, since every byte must have
        // passed through HashWriteStream first.
        JsonSerializer.Serialize(stream, value, options);
        // Convert.ToHexString yields uppercase hex, 64 characters for a 32-byte SHA-256 digest.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Forward-only sink; reading, seeking, length and position all throw NotSupportedException.
    /// </summary>
    private sealed class HashWriteStream : Stream
    {
        private IncrementalHash _hash;

        public HashWriteStream(IncrementalHash hash)
        {
            _hash = hash;
        }

        public override bool CanRead => false;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Nothing is buffered here, so flushing has nothing to do.
        /// </summary>
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _hash.AppendData(buffer, offset, count);
        }

        /// <summary>
        /// Lets span-based writes reach the hash directly.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            _hash.AppendData(buffer);
        }
    }
}
