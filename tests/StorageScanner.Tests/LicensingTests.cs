using System.Net;
using System.Text;
using StorageScanner.Licensing;

namespace StorageScanner.Tests;

public sealed class LicensingTests : IDisposable
{
    /// <summary>The P-256 base point as SubjectPublicKeyInfo: a well-formed public key, so only the signature decides.</summary>
    const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEaxfR8uEsQkf4vOblY6RA8ncDfYEt6zOg9KE5RdiYwpZP40Li/hp/m47n60p8D54WK84zV2sxXs7LtkBoN79R9Q==";
    /// <summary>Payload {"keyId":"direct-v1","machine":"this-pc"} with a signature of 64 one-bytes, which no key made.</summary>
    const string Unsigned = """{"payload":"eyJrZXlJZCI6ImRpcmVjdC12MSIsIm1hY2hpbmUiOiJ0aGlzLXBjIn0=","signature":"AQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQEBAQ=="}""";
    const string Reason = """{"message":"This key is already active on three PCs."}""";

    readonly string folder = Path.Combine(Path.GetTempPath(), "licensing-" + Guid.NewGuid().ToString("N"));
    string LicensePath => Path.Combine(folder, "direct-v1.storagelicense");

    public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    /// <summary>Stands in for the license server: answers every request with one canned response, or fails as if offline.</summary>
    sealed class LicenseServer(HttpStatusCode status, string? body) : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestUri = request.RequestUri;
            if (body is null) throw new HttpRequestException("offline");
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData(Unsigned)]
    public void IsActiveRefusesEveryFileWithoutAValidVendorSignature(string? content)
    {
        Directory.CreateDirectory(folder);
        if (content is not null) File.WriteAllText(LicensePath, content);

        Assert.False(new LocalLicense(LicensePath, "direct-v1", PublicKey).IsActive());
    }

    [Theory]
    [InlineData(HttpStatusCode.Forbidden, Reason, "This key is already active on three PCs.")]
    [InlineData(HttpStatusCode.Forbidden, "", "The license server did not accept this key.")]
    [InlineData(HttpStatusCode.OK, Unsigned, "The license server sent an answer this app cannot use. Nothing was changed; try again later.")]
    [InlineData(HttpStatusCode.OK, null, "The license server could not be reached. Check your internet connection and try again.")]
    public async Task ActivationWritesNoFileUnlessTheServerIssuesASignedLicense(HttpStatusCode status, string? body, string message)
    {
        var server = new LicenseServer(status, body);
        using var activation = new LicenseActivation(server, () => "this-pc");

        var result = await activation.ActivateAsync("SS-AAAAA-BBBBB-CCCCC-DDDDD-EEEEE", new LocalLicense(LicensePath, "direct-v1", PublicKey));

        Assert.False(result.Activated);
        Assert.Equal(message, result.Message);
        Assert.False(File.Exists(LicensePath));
        Assert.Equal(new Uri("https://licensing.example/activate"), server.RequestUri);
    }

    [Fact]
    public async Task RefusedDeactivationKeepsTheLicenseFile()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(LicensePath, Unsigned);
        using var activation = new LicenseActivation(new LicenseServer(HttpStatusCode.Forbidden, Reason), () => "this-pc");

        var result = await activation.DeactivateAsync(new LocalLicense(LicensePath, "direct-v1", PublicKey));

        Assert.False(result.Activated);
        Assert.Equal("This key is already active on three PCs.", result.Message);
        Assert.True(File.Exists(LicensePath));
    }
}
