/*
 * Downloads map tiles over HTTP, with an optional disk cache in front. GetTileAsync tries the
 * cache first, then takes a semaphore slot and waits for its reserved send time before sending the
 * request with the application user agent. It then rejects blocked or non-image replies and stores
 * the bytes. The ThrottlePolicy sets the concurrency, spacing, cache folder and whether forbidden
 * or non-image replies count as blocks.
 */
#nullable enable
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.BluetoothTransfer;

namespace TiePoints;

/// <summary>
/// HTTP tile fetching: concurrency limits, spacing between requests, optional disk cache, detection of policy blocks.
/// </summary>
public sealed class TileCache
{
    private const string ImageExtension = ".img";
    /// <summary>
    /// Guards nextRequestTime so concurrent callers reserve distinct send times.
    /// </summary>
    private readonly object throttleLock = new();
    private readonly HttpClient httpClient;
    private readonly string? cacheRoot;
    private readonly SemaphoreSlim requestGate;
    private readonly ThrottlePolicy policy;
    /// <summary>
    /// Earliest UTC send time for the next request; MinValue lets the first request go at once.
    /// </summary>
    private DateTime nextRequestTime = DateTime.MinValue;

    public TileCache(HttpClient httpClient, ThrottlePolicy policy, string? cacheRoot = null)
    {
        this.httpClient = httpClient;
        this.policy = policy;
        // A null, empty or whitespace root turns caching off, because GetCachePath then returns
        // null.
        this.cacheRoot = string.IsNullOrWhiteSpace(cacheRoot) ? null : cacheRoot;
        // Zero or negative concurrency still gets one slot instead of a gate that admits nobody.
        requestGate = new SemaphoreSlim(Math.Max(1, policy.MaxConcurrentRequests));
    }

    /// <summary>
    /// Which host-specific rules apply to this client.
    /// </summary>
    public ThrottlePolicy Policy => policy;

    /// <summary>
    /// Returns the tile from the disk cache when present; otherwise downloads it, checks for policy blocks and caches it.
    /// </summary>
    public async Task<byte[]?> GetTileAsync(
        string url,
        int zoom,
        int x,
        int y,
        CancellationToken cancellationToken)
    {
        string? cachePath = GetCachePath(url, zoom, x, y);
        // The cache is read before taking a gate slot, so hits are neither limited nor spaced.
        byte[]? cached = await ReadCacheAsync(cachePath, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        if (cached != null)
        {
            return cached;
        }

        await requestGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await ThrottleAsync(cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.TryAddWithoutValidation(Localization.StringTable.CfZ(), AppInfo.UserAgent);
            using HttpResponseMessage response = await httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // Checked before EnsureSuccessStatusCode, so a 403 or 418 under an aborting policy
            // surfaces as TilePolicyBlockedException instead of a generic HTTP error.
            ThrowIfBlocked(response);
            response.EnsureSuccessStatusCode();
            byte[] data = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // A successful body with no recognised image signature is treated as a block when the
            // policy aborts, and otherwise as a request failure; either way nothing is cached.
            if (!IsImage(data))
            {
                string message = string.Concat(Localization.StringTable.eah(), url, Localization.StringTable.aRH());
                Exception error = Policy.AbortWhenBlocked
                    ? new TilePolicyBlockedException(CreateBlockedMessage())
                    : new HttpRequestException(message);
                throw error;
            }

            WriteCache(cachePath, data);
            return data;
        }
        finally
        {
            // Released on every exit, including exceptions and cancellation after the slot was
            // taken.
            requestGate.Release();
        }
    }

    /// <summary>
    /// Reserves a send time under the lock and waits outside it. With a 250 ms interval and three
    /// calls at the same instant, the waits are 0, 250 and 500 ms, and nextRequestTime ends 750 ms
    /// ahead. A cancelled wait keeps its reserved time.
    /// </summary>
    private async Task ThrottleAsync(CancellationToken cancellationToken)
    {
        if (Policy.MinRequestInterval <= TimeSpan.Zero)
        {
            return;
        }

        TimeSpan timeSpan;
        lock (throttleLock)
        {
            DateTime utcNow = DateTime.UtcNow;
            DateTime val = ((!(nextRequestTime > utcNow)) ? utcNow : nextRequestTime);
            timeSpan = val - utcNow;
            nextRequestTime = val + Policy.MinRequestInterval;
        }

        if (timeSpan > TimeSpan.Zero)
        {
            await Task.Delay(timeSpan, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
    }

    private void ThrowIfBlocked(HttpResponseMessage response)
    {
        // This header marks a block whatever AbortWhenBlocked says.
        if (response.Headers.Contains(Localization.StringTable.ceu()))
        {
            throw new TilePolicyBlockedException(CreateBlockedMessage());
        }

        if (Policy.AbortWhenBlocked && (response.StatusCode == HttpStatusCode.Forbidden || (int)response.StatusCode == 418))
        {
            throw new TilePolicyBlockedException(CreateBlockedMessage());
        }
    }

    private static string CreateBlockedMessage()
    {
        return Localization.StringTable.ceV();
    }

    internal static bool IsImage(byte[] bytes)
    {
        // Fewer than four bytes cannot hold any signature checked below, so empty or short bodies
        // are rejected.
        if (bytes.Length < 4)
        {
            return false;
        }

        if (bytes[0] == 137 && bytes[1] == 80 && bytes[2] == 78 && bytes[3] == 71)
        {
            return true;
        }

        if (bytes[0] == byte.MaxValue && bytes[1] == 216)
        {
            return true;
        }

        if (bytes[0] == 71 && bytes[1] == 73 && bytes[2] == 70)
        {
            return true;
        }

        if (bytes[0] == 82 && bytes[1] == 73 && bytes[2] == 70 && bytes[3] == 70)
        {
            return true;
        }

        return false;
    }

    private string? GetCachePath(string url, int zoom, int x, int y)
    {
        if (cacheRoot == null)
        {
            return null;
        }

        // The URL hash keeps tiles from different URLs with the same coordinates in separate
        // files.
        string text = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x}{Localization.StringTable.Bbc()}{y}{Localization.StringTable.Bbc()}{HashUrl(url)}{Localization.StringTable.cev()}");
        return Path.Combine(cacheRoot, Policy.CacheSlug, zoom.ToString(System.Globalization.CultureInfo.InvariantCulture), text);
    }

    private static string HashUrl(string value)
    {
        // Hex of the first 4 bytes of the SHA-256 of the UTF-8 URL, giving 8 lowercase characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 4)).ToLowerInvariant();
    }

    /// <summary>
    /// Loads a cached tile from disk; returns null when it is missing, unreadable or not an image.
    /// </summary>
    private static async Task<byte[]?> ReadCacheAsync(
        string? path,
        CancellationToken cancellationToken)
    {
        if (path == null)
        {
            return null;
        }

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            byte[] data = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            // A cached file that is not an image counts as a miss, so the tile is downloaded again
            // and the file replaced.
            return IsImage(data) ? data : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }

    private static void WriteCache(string? cachePath, byte[] data)
    {
        if (cachePath == null)
        {
            return;
        }

        // Failures are swallowed, so the caller still gets the downloaded bytes.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);
            // Writing to a uniquely named temporary file and then moving it over the target keeps
            // readers from seeing a half-written tile.
            string text = cachePath + Localization.StringTable.aqD() + Guid.NewGuid().ToString();
            File.WriteAllBytes(text, data);
            File.Move(text, cachePath, overwrite: true);
        }
        catch
        {
        }
    }
}
