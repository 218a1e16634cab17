using StorageScanner.Licensing;

namespace StorageScanner.App;

/// <summary>Activation and deactivation of the direct release, each followed by a fresh entitlement check.</summary>
internal sealed class EntitlementBroker(nint window)
{
    internal string LastMessage { get; private set; } = "";

    /// <summary>The new entitlement, or null with LastMessage saying why.</summary>
    internal async Task<Entitlement?> ActivateWithKeyAsync(string key)
    {
        using var activation = new LicenseActivation();
        LicenseResult result = await activation.ActivateAsync(key, Entitlement.LocalLicense);
        LastMessage = result.Message;
        if (!result.Activated) return null;
        // The stored license must also pass the check that gates scanning.
        Entitlement entitlement = await Entitlement.CheckAsync(window);
        if (entitlement.CanScan) return entitlement;
        LastMessage = entitlement.Details;
        return null;
    }

    internal async Task<Entitlement> DeactivateAsync()
    {
        using var activation = new LicenseActivation();
        LastMessage = (await activation.DeactivateAsync(Entitlement.LocalLicense)).Message;
        return await Entitlement.CheckAsync(window);
    }
}
