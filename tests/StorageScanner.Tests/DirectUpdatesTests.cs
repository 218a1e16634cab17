using System.Net;
using System.Text;
using StorageScanner.Updates;

namespace StorageScanner.Tests;

public class DirectUpdatesTests
{
    /// <summary>Stands in for the update server: answers every request with one canned response.</summary>
    sealed class UpdateServer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public Uri? RequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestUri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    [Fact]
    public async Task NewerVersionIsAvailableAndTheEndpointWasAsked()
    {
        var server = new UpdateServer(HttpStatusCode.OK, """{"version":"1.4.2"}""");
        using var updates = new DirectUpdates(server);

        var result = await updates.CheckAsync(new Version(1, 4, 1));

        Assert.True(result.Available);
        Assert.Contains("1.4.2 is available", result.Message);
        Assert.Equal(new Uri("https://downloads.example/scanner/version.json"), server.RequestUri);
    }

    [Fact]
    public async Task EqualVersionIsNotAnUpdate()
    {
        using var updates = new DirectUpdates(new UpdateServer(HttpStatusCode.OK, """{"version":"1.4.2"}"""));

        var result = await updates.CheckAsync(new Version(1, 4, 2));

        Assert.False(result.Available);
    }

    [Theory]
    [InlineData(HttpStatusCode.Redirect, """{"version":"9.0.0"}""")]
    [InlineData(HttpStatusCode.OK, "oversized")]
    [InlineData(HttpStatusCode.OK, """{"version":9}""")]
    [InlineData(HttpStatusCode.OK, """{"version":"v9.0.0"}""")]
    [InlineData(HttpStatusCode.OK, """{"version":"09.0.0"}""")]
    [InlineData(HttpStatusCode.OK, """{"version":"9.65536.0"}""")]
    [InlineData(HttpStatusCode.OK, """{"version":"9.0"}""")]
    public async Task UnacceptableResponsesAreRefused(HttpStatusCode status, string body)
    {
        if (body == "oversized") body = "{\"version\":\"9.0.0\",\"pad\":\"" + new string('x', 64 * 1024) + "\"}";
        using var updates = new DirectUpdates(new UpdateServer(status, body));

        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckAsync(new Version(1, 0, 0)));
    }
}
