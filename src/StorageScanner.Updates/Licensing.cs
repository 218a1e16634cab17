using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace StorageScanner.Licensing;

public static class License
{
    /// <summary>Length of a full key once compacted: "SS-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX" without its dashes.</summary>
    public const int CompactKeyLength = 27;
}

/// <summary>
/// The direct release's license file, as issued by the license server:
/// {"payload":"&lt;base64 UTF-8 JSON {"keyId":…,"machine":…}&gt;","signature":"&lt;base64 ECDSA P-256 SHA-256, r||s&gt;"}.
/// The public key is the vendor's, base64 SubjectPublicKeyInfo (DER).
/// </summary>
public sealed class LocalLicense(string path, string keyId, string publicKey)
{
    public string Path => path;

    public bool IsActive() => Accepts(null, MachineId);

    /// <summary>
    /// Checks the given license bytes, or the file when null, for the given machine. Any failure
    /// denies, and so does a build without a public key (an empty key does not import).
    /// </summary>
    internal bool Accepts(byte[]? issued, Func<string> machineId)
    {
        try
        {
            using var file = JsonDocument.Parse(issued ?? File.ReadAllBytes(path));
            byte[] payload = Convert.FromBase64String(file.RootElement.GetProperty("payload").GetString()!);
            byte[] signature = Convert.FromBase64String(file.RootElement.GetProperty("signature").GetString()!);
            using var vendor = ECDsa.Create();
            vendor.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            if (!vendor.VerifyData(payload, signature, HashAlgorithmName.SHA256)) return false;
            using var claims = JsonDocument.Parse(payload);
            // The machine id is read only for a signed file, so nothing before it needs Windows.
            return claims.RootElement.GetProperty("keyId").GetString() == keyId
                && claims.RootElement.GetProperty("machine").GetString() == machineId();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>This PC's id: SHA-256 (lowercase hex) of the MachineGuid Windows set at install.</summary>
    internal static string MachineId()
    {
        using RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey? cryptography = machine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        string guid = cryptography?.GetValue("MachineGuid") as string ?? throw new InvalidOperationException("Windows has no machine id.");
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(guid)));
    }
}

public sealed record LicenseResult(bool Activated, string Message);

/// <summary>
/// Activation and deactivation at the vendor's license server. Deactivation reports success
/// through Activated as well.
/// </summary>
public sealed class LicenseActivation : IDisposable
{
    private const string Offline = "The license server could not be reached. Check your internet connection and try again.";
    private const string InvalidAnswer = "The license server sent an answer this app cannot use. Nothing was changed; try again later.";
    private readonly HttpClient client;
    private readonly Func<string> machineId;

    public LicenseActivation(HttpMessageHandler? handler = null) : this(handler, LocalLicense.MachineId) { }

    /// <summary>Tests supply the machine id, which only Windows has.</summary>
    internal LicenseActivation(HttpMessageHandler? handler, Func<string> machineId)
    {
        var inner = handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        client = new HttpClient(inner)
        {
            BaseAddress = new Uri("https://licensing.example/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        this.machineId = machineId;
    }

    public async Task<LicenseResult> ActivateAsync(string key, LocalLicense license, CancellationToken cancellationToken = default)
    {
        try
        {
            string machine = machineId();
            using HttpResponseMessage response = await client.PostAsJsonAsync("activate", new { key, machine }, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new(false, await ReasonAsync(response, "The license server did not accept this key.", cancellationToken));
            // Only a license that passes the same check as IsActive, for the machine just sent, is
            // stored, so a bad answer never replaces the file.
            byte[] issued = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (!license.Accepts(issued, () => machine)) return new(false, InvalidAnswer);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(license.Path)!);
            await File.WriteAllBytesAsync(license.Path, issued, cancellationToken);
            return new(true, "This PC is activated. Scanning works offline from now on.");
        }
        catch (HttpRequestException) { return new(false, Offline); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(false, Offline); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, $"The license could not be saved on this PC: {ex.Message}");
        }
    }

    public async Task<LicenseResult> DeactivateAsync(LocalLicense license, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(license.Path)) return new(false, "This PC holds no license to deactivate.");
            string stored = await File.ReadAllTextAsync(license.Path, cancellationToken);
            using HttpResponseMessage response = await client.PostAsJsonAsync("deactivate", new { license = stored, machine = machineId() }, cancellationToken);
            if (!response.IsSuccessStatusCode)
                return new(false, await ReasonAsync(response, "The license server did not release this PC.", cancellationToken));
            File.Delete(license.Path);
            return new(true, "This PC is deactivated, and its activation is free for another PC.");
        }
        catch (HttpRequestException) { return new(false, Offline); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(false, Offline); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(false, $"The license file could not be read or removed: {ex.Message}");
        }
    }

    /// <summary>The server's reason from a refusal {"message":"…"}, or the fallback.</summary>
    private static async Task<string> ReasonAsync(HttpResponseMessage response, string fallback, CancellationToken cancellationToken)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            return body.RootElement.GetProperty("message").GetString() is { Length: > 0 } reason ? reason : fallback;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return fallback;
        }
    }

    public void Dispose() => client.Dispose();
}
