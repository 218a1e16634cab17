using StorageScanner.Licensing;

namespace StorageScanner.App;

// STUB (skeleton): filled by the Licensing issue.
/// <summary>Activation and deactivation of the direct release, each followed by a fresh entitlement check.</summary>
internal sealed class EntitlementBroker(nint window)
{
    internal string LastMessage { get; private set; } = "";

    /// <summary>The new entitlement, or null with LastMessage saying why.</summary>
    internal Task<Entitlement?> ActivateWithKeyAsync(string key) => throw new NotImplementedException();

    internal Task<Entitlement> DeactivateAsync() => throw new NotImplementedException();
}
