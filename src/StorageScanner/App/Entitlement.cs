/*
 * Decides whether scanning is allowed and which license label and details to show. Build metadata
 * selects the channel. A Direct build checks a local license file using the key id and public key
 * from metadata. Any other build checks package name, publisher and signature kind, then the Store
 * app license. Every outcome is a record with CanScan plus UI text, and the Store path turns any
 * exception into a denial.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Services.Store;
using WinRT.Interop;
using StorageScanner.Licensing;

namespace StorageScanner.App;

// Access decision. Direct release: local license file. Microsoft Store release:
// Store license. The package identity and signature kind checks prevent a
// sideloaded copy of the same manifest from being treated as purchase evidence.
internal sealed record Entitlement(bool CanScan, string Label, string Details)
{
    /// <summary>
    /// Returns null when no metadata attribute has the key. With duplicate keys, the first one
    /// found wins.
    /// </summary>
    private static string? Metadata(string key) =>
        typeof(Entitlement).Assembly.GetCustomAttributes(typeof(AssemblyMetadataAttribute), false)
            .Cast<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == key)?.Value;

    /// <summary>
    /// This is an exact ordinal match, so a missing attribute or any other value, including
    /// different casing, selects the Store path.
    /// </summary>
    internal static bool IsDirect => Metadata("StorageScanner.DistributionChannel") == "Direct";
    /// <summary>
    /// A new LocalLicense is built on every access. A missing key id or public key becomes an empty
    /// string rather than null.
    /// </summary>
    internal static LocalLicense LocalLicense => new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "StorageScanner", "direct-v1.storagelicense"),
        Metadata("StorageScanner.DirectLicenseKeyId") ?? "",
        Metadata("StorageScanner.DirectLicensePublicKey") ?? "");

    /// <summary>
    /// The window handle is used only on the Store path. The Direct path returns without awaiting
    /// anything.
    /// </summary>
    public static async Task<Entitlement> CheckAsync(nint window)
    {
        // An active local license is labelled a test license when the key id starts with "test-"
        // (ordinal), otherwise a purchase. An inactive one gives CanScan false. IsActive runs
        // outside the try below, so its exceptions are not caught here.
        if (IsDirect)
            return LocalLicense.IsActive()
                ? Metadata("StorageScanner.DirectLicenseKeyId")?.StartsWith("test-", StringComparison.Ordinal) ?? false
                    ? new(true, "Test license · offline", "Local test license for validation only. This build is not a public release.")
                    : new(true, "Purchased · one-time", "Your license covers you on up to three active PCs. This PC is activated and works offline. Deactivate here before moving to another PC.")
                : new(false, "Activate your purchase", "Paste the license key from your purchase email in Settings → Activate purchase. Up to three active PCs per person. Internet is needed to activate or deactivate; scanning works offline afterwards.");
        try
        {
            // The explicit guard keeps a misconfigured build from asking for any Store license.
            string? name = Metadata("StorageScanner.StorePackageName");
            string? publisher = Metadata("StorageScanner.StorePublisher");
            // A null, empty or whitespace value for either returns before Package.Current is
            // touched.
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(publisher))
                return new(false, "License unavailable", "This build has not been associated with the paid Microsoft Store app. Files have not been scanned.");
            Package package = Package.Current;
            PackageId id = package.Id;
            // Name and publisher must both match exactly, including case.
            if (!id.Name.Equals(name, StringComparison.Ordinal) || !id.Publisher.Equals(publisher, StringComparison.Ordinal))
                return new(false, "License unavailable", "This installation does not match the paid app's package identity. Reinstall it from Microsoft Store. Files have not been scanned.");
            if (package.SignatureKind != PackageSignatureKind.Store)
                return new(false, "License unavailable", "The paid app must be installed from Microsoft Store. This development or sideloaded package is not purchase evidence. Files have not been scanned.");
            StoreContext ctx = StoreContext.GetDefault();
            // This must run before GetAppLicenseAsync so the Store context is tied to the window
            // in this desktop app.
            InitializeWithWindow.Initialize(ctx, window);
            StoreAppLicense lic = await ctx.GetAppLicenseAsync();
            // All three conditions must hold, so an active trial, or an active license with a
            // blank SKU id, still denies.
            return lic.IsActive && !lic.IsTrial && !string.IsNullOrWhiteSpace(lic.SkuStoreId)
                ? new(true, "Purchased · one-time", "Your active Microsoft Store app license includes all v1 features. No subscription.")
                : new(false, "License unavailable", "An active paid Microsoft Store license is required. Open the installed app from Microsoft Store, then try again. Files have not been scanned.");
        }
        catch (Exception)
        {
            // Any failure in the block, such as Package.Current in an unpackaged process or a
            // Store call error, becomes a denial rather than an exception.
            return new(false, "License unavailable", "Windows could not verify an active Store license. Check your Microsoft Store account and installation, then reopen the app. Files have not been scanned.");
        }
    }
}
