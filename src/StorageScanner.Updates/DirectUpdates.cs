/*
 * Checks a remote endpoint for a newer release by fetching a small JSON document, validating its
 * "version" string as a strict three-part number and comparing it with the installed Version. The
 * constructor builds one HttpClient whose base address is the endpoint and whose default handler
 * neither follows redirects nor keeps cookies. CheckAsync reuses that client on every call, and
 * Dispose releases it. Redirects, non-success statuses, oversized bodies and malformed JSON or
 * versions all surface as exceptions rather than as an UpdateResult.
 */
using System.Text.Json;

namespace StorageScanner.Updates;

public sealed record UpdateResult(bool Available, string Message);

public sealed class DirectUpdates : IDisposable
{
    private readonly HttpClient client;

    /// <summary>
    /// A supplied handler replaces the default one, so its own redirect and cookie settings apply
    /// instead, and the client disposes it along with itself.
    /// </summary>
    public DirectUpdates(HttpMessageHandler? handler = null)
    {
        var inner = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        client = new HttpClient(inner)
        {
            BaseAddress = new Uri("https://downloads.example/scanner/version.json"),
            Timeout = TimeSpan.FromSeconds(10),
        };
    }

    public async Task<UpdateResult> CheckAsync(Version installed, CancellationToken cancellationToken = default)
    {
        if (installed == null) throw new ArgumentNullException(nameof(installed));

        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The request URI is empty, so the call goes to the client's BaseAddress, the update endpoint.
        using HttpResponseMessage response = await client.GetAsync(string.Empty, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // With automatic redirects off, a 3xx reply arrives here as the response itself and is
        // rejected with its own message before the general status check runs.
        if (response.StatusCode is System.Net.HttpStatusCode.Moved or System.Net.HttpStatusCode.Redirect or System.Net.HttpStatusCode.RedirectKeepVerb or System.Net.HttpStatusCode.RedirectMethod or System.Net.HttpStatusCode.TemporaryRedirect or System.Net.HttpStatusCode.PermanentRedirect)
            throw new InvalidOperationException("The update endpoint redirected its response.");

        response.EnsureSuccessStatusCode();
        using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token);

        // The body goes into a fixed 64 KiB buffer, and because ReadAsync may return fewer bytes
        // than requested, the loop keeps filling from offset count until the stream ends or the
        // buffer is full.
        const int maximumBytes = 64 * 1024;
        byte[] buffer = new byte[maximumBytes];
        int count = 0;
        while (count < maximumBytes)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(count, maximumBytes - count), linked.Token);
            if (read == 0) break;
            count += read;
        }

        // A full buffer is ambiguous, since a body of exactly 65536 bytes fits, so one more byte
        // is probed and only that extra byte counts as too large.
        if (count >= maximumBytes)
        {
            var probe = new byte[1];
            if (await stream.ReadAsync(probe.AsMemory(), linked.Token) > 0)
                throw new InvalidOperationException("The update response was too large.");
        }

        using var parsed = JsonDocument.Parse(buffer.AsMemory(0, count));
        var root = parsed.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out JsonElement element) || element.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("The update response must contain a string version.");

        string remote = element.GetString()!;
        // Rejects padded or prefixed values such as " 1.2.3" or "v1.2.3".
        if (remote == string.Empty || remote != remote.Trim() || remote.StartsWith('v'))
            throw new InvalidOperationException("The update response contained an unacceptable version.");
        if (remote.Split('.') is not [var major, var minor, var patch])
            throw new InvalidOperationException("The update response contained an invalid semantic version.");
        foreach (string part in new[] { major, minor, patch })
        {
            // Each part must have one to five digits, no leading zero and a value of at most
            // 65535, so "1.02.3" and "1.2.70000" fail while "0.10.3" passes.
            if (part.Length == 0 || part.Length > 5 || (part.Length > 1 && part[0] == '0') || !long.TryParse(part, out long parsedPart) || parsedPart > 65535)
                throw new InvalidOperationException("The update response contained an invalid semantic version.");
        }
        if (!Version.TryParse(remote, out Version? target)) throw new InvalidOperationException("The update response contained an invalid semantic version.");
        // For "1.2.3", Build is 3, so the count starts at 2; Revision is -1 and Minor is 2, which
        // adds one to reach 3, and that must match the number of parts in target.ToString().
        int parsedComponents = target.Build >= 0 ? 2 : 1;
        if (target.Revision >= 0)
        {
            if (target.Minor < 0 || target.Build < 0 || parsedComponents > target.Revision)
                throw new InvalidOperationException("The update response contained an invalid semantic version.");
            parsedComponents++;
        }
        else if (target.Build >= 0 && target.Minor < 0)
            throw new InvalidOperationException("The update response contained an invalid semantic version.");
        else if (target.Minor >= 0)
            parsedComponents++;
        if (target.ToString().Split('.').Length != parsedComponents || target.CompareTo(new Version(65535, 65535, 65535)) > 0)
            throw new InvalidOperationException("The update response contained an invalid semantic version.");

        // Version compares component by component, so 1.10.0 is newer than 1.9.9, and an equal or
        // older remote value gives Available false.
        return target > installed
            ? new UpdateResult(true, $"StorageScanner {target} is available. It is a better-tested alternative to this version. Please update here: https://downloads.example/scanner/")
            : new UpdateResult(false, $"StorageScanner {installed} is as good as it gets right now. Get the latest version here: https://downloads.example/scanner/");
    }

    public void Dispose() => client.Dispose();
}
