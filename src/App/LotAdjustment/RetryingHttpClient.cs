/*
 * Sends JSON bodies as HTTP POSTs one at a time and keeps each successful response body under a
 * caller-supplied key, so repeated calls with that key return it without a new request.
 * PostCachedAsync checks the cache, takes a semaphore shared by every call, waits out the spacing
 * recorded after the previous request, then loops through up to three attempts. A 429 waits for
 * the server's Retry-After or a computed backoff; 408, 502, 503 and 504 wait for the backoff;
 * other statuses throw. Progress reports describe each wait, and every wait goes through one
 * injectable delay function.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace App.LotAdjustment;

/// <summary>
/// Progress payload where IsWaiting is true when a wait follows and Delay gives its length; cache
/// hits report false with no delay.
/// </summary>
public sealed record RetryStatus(
    string Message,
    bool IsWaiting,
    TimeSpan? Delay = null);

/// <summary>
/// Thrown when a 429 cannot be retried, either because the attempts are used up or because the
/// requested wait exceeds the three-minute cap, carrying the computed wait.
/// </summary>
public sealed class RetryAfterException : InvalidOperationException
{
    public RetryAfterException(TimeSpan retryAfter) : base("ekomparti returned HTTP 429.")
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan RetryAfter { get; }

    /// <summary>
    /// Seconds print with up to three decimals in invariant culture, so a 90-second wait ends in
    /// "Retry-After: 90s."
    /// </summary>
    public override string ToString() =>
        FormattableString.Invariant($"{Message} Retry-After: {RetryAfter.TotalSeconds:0.###}s.");
}

/// <summary>
/// Paces outbound requests, retries rate-limited and transient server failures a
/// bounded number of times, and caches completed results by their key.
/// </summary>
public sealed class RetryingHttpClient
{
    /// <summary>
    /// Minimum gap between one response arriving and the next request starting; replaceable through
    /// MinimumRequestSpacing.
    /// </summary>
    private static readonly TimeSpan DefaultMinimumRequestSpacing = TimeSpan.FromSeconds(2);
    /// <summary>
    /// A 429 asking for longer than this fails at once instead of blocking the caller.
    /// </summary>
    private static readonly TimeSpan MaximumSingleRetryAfter = TimeSpan.FromMinutes(3);
    private const int MaximumAttempts = 3;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Pacing and retry waits both go through this, so the internal constructor can replace real
    /// waiting.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly object _pacingGate = new();
    /// <summary>
    /// Admits one request at a time across all keys, not per key, so the second cache check, pacing
    /// and sending never interleave between callers.
    /// </summary>
    private readonly SemaphoreSlim _singleFlightGate = new(1, 1);
    /// <summary>
    /// Holds only successful bodies and nothing here removes entries, so a key returns the same
    /// body for the life of the instance.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _resultCache =
        new(StringComparer.Ordinal);
    /// <summary>
    /// MinValue lets the first request go without a pacing wait.
    /// </summary>
    private DateTimeOffset _nextRequestAt = DateTimeOffset.MinValue;

    public RetryingHttpClient(HttpClient httpClient)
        : this(httpClient, static (delay, cancellationToken) => Task.Delay(delay, cancellationToken))
    {
    }

    internal RetryingHttpClient(HttpClient httpClient, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _delay = delay ?? throw new ArgumentNullException(nameof(delay));
    }

    public TimeSpan MinimumRequestSpacing
    {
        get => _minimumRequestSpacing;
        init => _minimumRequestSpacing = value;
    }
    private readonly TimeSpan _minimumRequestSpacing = DefaultMinimumRequestSpacing;

    public async Task<string> PostCachedAsync(
        string compactJson,
        string idempotencyKey,
        IProgress<RetryStatus>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Fast path without the gate; failed requests leave no entry, so calling again with the
        // same key sends again.
        if (_resultCache.TryGetValue(idempotencyKey, out var cachedJson))
        {
            progress?.Report(new RetryStatus("Using completed workflow result.", false));
            return cachedJson;
        }

        await _singleFlightGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have completed this exact request while we waited.
            if (_resultCache.TryGetValue(idempotencyKey, out cachedJson))
            {
                progress?.Report(new RetryStatus("Using completed workflow result.", false));
                return cachedJson;
            }

            // Pacing applies once, before the first attempt; later attempts rely on the retry
            // waits alone.
            await DelayUntilPacedAsync(progress, cancellationToken).ConfigureAwait(false);
            for (var attempt = 1; attempt <= MaximumAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A fresh body per attempt, disposed with the response at the end of each
                // iteration.
                using var content = new StringContent(compactJson, Encoding.UTF8, "application/json");
                using var response = await _httpClient.PostAsync(
                    "re.ashx",
                    content,
                    cancellationToken).ConfigureAwait(false);

                // Recorded after any response, success or not, so spacing counts from completion
                // rather than from sending.
                MarkRequestSent();
                if (response.IsSuccessStatusCode)
                {
                    var resultJson = await response.Content.ReadAsStringAsync(cancellationToken)
                        .ConfigureAwait(false);
                    _resultCache[idempotencyKey] = resultJson;
                    return resultJson;
                }

                if (IsRateLimited(response.StatusCode))
                {
                    var retryAfter = GetRetryAfter(response.Headers.RetryAfter, attempt);
                    // A 429 on attempt 3, or one asking for five minutes on any attempt, throws;
                    // otherwise the wait runs and the loop sends again.
                    if (attempt >= MaximumAttempts || retryAfter > MaximumSingleRetryAfter)
                    {
                        throw new RetryAfterException(retryAfter);
                    }
                    progress?.Report(new RetryStatus(
                        "The sender service is busy; waiting before retry…",
                        IsWaiting: true,
                        retryAfter));
                    await _delay(retryAfter, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // On attempt 3 a retryable status falls through to the generic exception below.
                if (IsRetryableServerStatus(response.StatusCode) && attempt < MaximumAttempts)
                {
                    var delay = GetRetryDelay(attempt);
                    progress?.Report(new RetryStatus(
                        "The sender service is busy; retrying…",
                        IsWaiting: true,
                        delay));
                    await _delay(delay, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                throw new InvalidOperationException(
                    $"The sender service returned HTTP {response.StatusCode}.");
            }

            throw new InvalidOperationException("ekomparti request retry loop ended unexpectedly.");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient timeouts surface as TaskCanceledException while the caller's token is not
            // cancelled; a real caller cancellation passes through unchanged.
            throw new InvalidOperationException(
                "The ekomparti request timed out. Existing accepted jobs remain protected; wait briefly before retrying.");
        }
        catch (HttpRequestException exception)
        {
            // Connection failures are wrapped with the original kept as the inner exception;
            // exceptions thrown inside the try, such as RetryAfterException, pass through
            // unwrapped.
            throw new InvalidOperationException(
                "The ekomparti request could not be completed: " + exception.Message,
                exception);
        }
        finally
        {
            // Runs on every exit from the try, including the inner cache hit and thrown
            // exceptions.
            _singleFlightGate.Release();
        }
    }

    private Task DelayUntilPacedAsync(
        IProgress<RetryStatus>? progress,
        CancellationToken cancellationToken)
    {
        TimeSpan delay;
        lock (_pacingGate)
        {
            var now = DateTimeOffset.UtcNow;
            // A past or unset time gives zero, which means no wait and no progress report.
            delay = _nextRequestAt > now ? _nextRequestAt - now : TimeSpan.Zero;
        }

        if (delay <= TimeSpan.Zero)
        {
            return Task.CompletedTask;
        }

        progress?.Report(new RetryStatus(
            "Preparing the request…",
            IsWaiting: true,
            delay));
        return _delay(delay, cancellationToken);
    }

    private void MarkRequestSent()
    {
        lock (_pacingGate)
        {
            // The lock keeps this write and the read in DelayUntilPacedAsync from overlapping.
            _nextRequestAt = DateTimeOffset.UtcNow + MinimumRequestSpacing;
        }
    }

    private static bool IsRateLimited(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.TooManyRequests;

    private static bool IsRetryableServerStatus(HttpStatusCode statusCode) =>
        statusCode == HttpStatusCode.RequestTimeout
        || statusCode == HttpStatusCode.BadGateway
        || statusCode == HttpStatusCode.ServiceUnavailable
        || statusCode == HttpStatusCode.GatewayTimeout;

    private static TimeSpan GetRetryAfter(RetryConditionHeaderValue? headerValue, int attempt)
    {
        // A positive delta wins; a zero delta falls through to Date, which is null in the seconds
        // form, so the backoff is used.
        if (headerValue?.Delta is { } delta && delta > TimeSpan.Zero)
        {
            return delta;
        }

        if (headerValue?.Date is { } retryAt)
        {
            // A date already past gives a non-positive delay and also falls back to the backoff.
            var delay = retryAt - DateTimeOffset.UtcNow;
            if (delay > TimeSpan.Zero)
            {
                return delay;
            }
        }

        return GetRetryDelay(attempt);
    }

    /// <summary>
    /// 3^attempt × 2 seconds capped at 60, so attempts 1, 2 and 3 give 6, 18 and 54 seconds.
    /// </summary>
    private static TimeSpan GetRetryDelay(int attempt)
        => TimeSpan.FromSeconds(Math.Min(60, Math.Pow(3, attempt) * 2));
}
