/*
 * Receives the OAuth authorization code for Google Drive sign-in through a one-off HTTP listener
 * on the loopback interface. The constructor picks a free port once, and RedirectUri and every
 * ReceiveCodeAsync call reuse that port. ReceiveCodeAsync adds a random state to the authorization
 * URL, starts listening and hands the URL to the injected sender. It then accepts connections
 * until a request carries a query string, answering each one with a small HTML page. A successful
 * response whose state does not match is rejected; otherwise the parsed response is returned.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;
using System.Net.Sockets;
using System.Security.Cryptography;
using Core;

namespace CloudSync2;

/// <summary>
/// Implements the loopback-redirect receiver for the desktop OAuth sign-in.
/// </summary>
public sealed class GoogleDriveAuthorizer : ICodeReceiver
{
    private const string SuccessPage =
        "<html><head><meta charset=\"utf-8\"><title>SeltaNo</title></head><body style=\"font-family:sans-serif;background:#12161c;color:#e6edf3;text-align:center;padding-top:64px\"><h2>SeltaNo is now connected to Google Drive.</h2><p>You can close this tab and return to SeltaNo.</p></body></html>";

    private const string FailurePage =
        "<html><head><meta charset=\"utf-8\"><title>SeltaNo</title></head><body style=\"font-family:sans-serif;background:#12161c;color:#e6edf3;text-align:center;padding-top:64px\"><h2>Sign-in could not be completed.</h2><p>Return to SeltaNo and try again.</p></body></html>";

    /// <summary>
    /// Caps the whole wait, across all accepted connections, at five minutes. The caller's token
    /// can end it sooner.
    /// </summary>
    private static readonly TimeSpan ListenTimeout = TimeSpan.FromMinutes(5);

    private readonly ILicenseCodeSender _configuration;
    private readonly int _listenPort;

    public GoogleDriveAuthorizer(ILicenseCodeSender configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));

        // Binding to port 0 lets the OS choose a free port. The listener is stopped at once, and
        // only the port number is kept for the redirect URI.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        _listenPort = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
    }

    public string RedirectUri => $"http://localhost:{_listenPort}/authorize/";

    /// <summary>
    /// Passes the authorization URL on and waits on the loopback port for the redirect.
    /// </summary>
    public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(
        AuthorizationCodeRequestUrl authorizationUrl,
        CancellationToken taskCancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authorizationUrl);

        var authorizationState = CreateAuthorizationState();
        // A fresh 64-character hex state for each call ties the redirect to this request, and the
        // returned state is checked against it below.
        authorizationUrl.State = authorizationState;
        var authorizationUri = authorizationUrl.Build();

        var listener = new TcpListener(System.Net.IPAddress.Loopback, _listenPort);
        // Listening starts before the URL is handed out, so a fast browser redirect does not reach
        // a closed port.
        listener.Start();

        try
        {
            await _configuration.SendAsync(authorizationUri.AbsoluteUri).ConfigureAwait(false);

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(taskCancellationToken);
            // If the caller cancels or the timeout elapses, the pending accept, read or write
            // throws OperationCanceledException, and the finally block stops the listener.
            linked.CancelAfter(ListenTimeout);

            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(linked.Token)
                    .ConfigureAwait(false);

                using (client)
                {
                    var requestTarget = await ReadRequestTargetAsync(client, linked.Token)
                        .ConfigureAwait(false);

                    // Requests with no query string, and the browser's side requests for favicon
                    // or robots files, get the failure page and do not end the wait.
                    if (requestTarget is null ||
                        requestTarget.Contains("/favicon.ico", StringComparison.Ordinal) ||
                        requestTarget.Contains("/robots.txt", StringComparison.Ordinal))
                    {
                        await WriteHtmlResponseAsync(client, FailurePage, linked.Token)
                            .ConfigureAwait(false);
                        continue;
                    }

                    var response = new AuthorizationCodeResponseUrl(requestTarget);
                    // Success needs a code and no error. An error redirect is still returned to
                    // the caller, after the failure page has been shown.
                    var succeeded = string.IsNullOrEmpty(response.Error) &&
                                    !string.IsNullOrEmpty(response.Code);

                    await WriteHtmlResponseAsync(
                        client,
                        succeeded ? SuccessPage : FailurePage,
                        linked.Token).ConfigureAwait(false);

                    // Only successful responses are checked for state. A mismatch throws instead
                    // of returning a code that does not belong to this request.
                    if (succeeded &&
                        !string.Equals(response.State, authorizationState, StringComparison.Ordinal))
                    {
                        AppLogger.WriteLog("Google Drive OAuth state mismatch rejected before linking.");
                        throw new InvalidOperationException("Google Drive returned an invalid authorization state.");
                    }

                    return response;
                }
            }
        }
        finally
        {
            listener.Stop();
        }
    }

    private static string CreateAuthorizationState()
    {
        Span<byte> bytes = stackalloc byte[32];
        RandomNumberGenerator.Fill(bytes);
        // Convert.ToHexString produces uppercase hex and the state check is ordinal, so the state
        // must come back with its case unchanged.
        return Convert.ToHexString(bytes);
    }

    private static async Task<string?> ReadRequestTargetAsync(TcpClient client, CancellationToken cancellationToken)
    {
        var buffer = new byte[8192];
        var stream = client.GetStream();
        // A single read of at most 8192 bytes is taken, and only the request line within it is
        // parsed.
        var read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
        if (read == 0) return null;

        var request = System.Text.Encoding.ASCII.GetString(buffer, 0, read);
        var firstLineEnd = request.IndexOf('\r');
        if (firstLineEnd >= 0)
        {
            request = request[..firstLineEnd];
        }

        var parts = request.Split(' ');
        if (parts.Length < 2) return null;

        var target = parts[1];
        var queryStart = target.IndexOf('?');
        // Example: "GET /authorize/?code=abc&state=F00 HTTP/1.1" yields "code=abc&state=F00". A
        // target without "?", or one ending in "?", yields null.
        return queryStart < 0 || queryStart >= target.Length - 1 ? null : target[(queryStart + 1)..];
    }

    private static async Task WriteHtmlResponseAsync(TcpClient client, string html, CancellationToken cancellationToken)
    {
        try
        {
            var body = System.Text.Encoding.UTF8.GetBytes(html);
            // Content-Length counts the UTF-8 bytes of the body, not its characters. "Connection:
            // close" tells the browser that no further requests will use this socket.
            var header = "HTTP/1.1 200 OK\r\n" +
                         $"Content-Length: {body.Length}\r\n" +
                         "Content-Type: text/html; charset=utf-8\r\n" +
                         "Connection: close\r\n\r\n";

            var headerBytes = System.Text.Encoding.ASCII.GetBytes(header);
            var stream = client.GetStream();
            await stream.WriteAsync(headerBytes, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exc) when (exc is IOException or ObjectDisposedException or OperationCanceledException)
        {
            // The token can be received before the browser finishes reading the response.
        }
    }
}
