using StorageScanner.Core;
using StorageScanner.ScanService;

namespace StorageScanner.Tests;

public class ScanServiceTests
{
    const string Owner = "S-1-5-21-1-2-3-1001", Client = @"C:\Apps\Storage Scanner\StorageScanner.exe";

    [Theory]
    [InlineData("--install")]
    [InlineData("--service")]
    public void InstallAndServiceCarryOwnerAndClient(string action)
    {
        Assert.Equal(new ServiceCommand(action, Owner, Client), Program.Parse([action, "--owner", Owner, "--client", Client]));
    }

    [Fact]
    public void RemoveNeedsNothingElse() => Assert.Equal(new ServiceCommand("--remove"), Program.Parse(["--remove"]));

    [Theory]
    [InlineData]
    [InlineData("--install")]
    [InlineData("--install", "--owner", Owner)]
    [InlineData("--install", "--client", Client)]
    [InlineData("--install", "--owner", "", "--client", Client)]
    [InlineData("--install", "--owner", Owner, "--client", "")]
    [InlineData("--install", "--client", Client, "--owner", Owner)]
    [InlineData("--install", "--owner", Owner, "--client", "C:\\a.exe\" --owner S-1-1-0")]
    [InlineData("--remove", "--owner", Owner)]
    [InlineData("--session", "StorageScanner.Session.0", "--parent", "1")]
    [InlineData("--uninstall")]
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

        Assert.Equal(1, pipe.Position);
    }

    [Theory]
    [InlineData]
    [InlineData((byte)0)]
    public async Task ServiceThatRefusesThisAppIsUnavailable(params byte[] answer)
    {
        var failure = await Assert.ThrowsAsync<ScanServiceUnavailableException>(() => ScanServiceClient.ExpectReadyAsync(new MemoryStream(answer), CancellationToken.None));
        Assert.Contains("Repair service access", failure.Message);
    }
}
