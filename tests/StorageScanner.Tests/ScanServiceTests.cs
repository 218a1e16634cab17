/*
 * Tests the service's command-line parsing and the client's one-byte ready handshake. Parse
 * returns null for anything other than a complete install or a bare remove, and Run then exits
 * nonzero.
 */
using StorageScanner.Core;
using StorageScanner.ScanService;

namespace StorageScanner.Tests;

public class ScanServiceTests
{
    const string Owner = "S-1-5-21-1-2-3-1001", Client = @"C:\Apps\Storage Scanner\StorageScanner.exe";

    [Fact]
    public void InstallCarriesOwnerAndClient()
    {
        Assert.Equal(new ServiceCommand("--install", Owner, Client), Program.Parse(["--install", "--owner", Owner, "--client", Client]));
    }

    [Fact]
    public void RemoveNeedsNothingElse() => Assert.Equal(new ServiceCommand("--remove"), Program.Parse(["--remove"]));

    [Theory]
    [InlineData]
    [InlineData("--install", "--owner", Owner)]
    [InlineData("--install", "--owner", Owner, "--client", "")]
    [InlineData("--uninstall")]
    [InlineData("--install", "--owner", Owner, "--client", "C:\\a.exe\" --owner S-1-1-0")]
    public void AnythingElseIsRefusedWithANonzeroExit(params string[] args)
    {
        Assert.Null(Program.Parse(args));
        Assert.NotEqual(0, Program.Run(args));
    }

    [Fact]
    public async Task ReadyByteComesBeforeTheRequestStream()
    {
        using var pipe = new MemoryStream([ScanServiceClient.Ready, 42]);

        await ScanServiceClient.ExpectReadyAsync(pipe, CancellationToken.None);

        // Exactly one byte is consumed, leaving 42 in place as the start of the request stream.
        Assert.Equal(1, pipe.Position);
    }

    [Fact]
    public async Task ServiceThatRefusesThisAppIsUnavailable()
    {
        // An empty stream, with no ready byte, raises the unavailable exception, whose message
        // points to repairing service access.
        var failure = await Assert.ThrowsAsync<ScanServiceUnavailableException>(() => ScanServiceClient.ExpectReadyAsync(new MemoryStream(), CancellationToken.None));
        Assert.Contains("Repair service access", failure.Message);
    }
}
