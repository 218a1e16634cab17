/*
 * Defines combinable recovery flags and the kinds of warnings that mark a node's coverage as
 * incomplete, such as access denied or cancellation.
 */
namespace StorageScanner.Core;

[Flags]
internal enum ScanRecoveryKind
{
    None = 0,
    Metadata = 1 << 0,
    Children = 1 << 1
}

internal enum ScanWarningKind
{
    None,
    IncompleteNtfsMetadata,
    ChangedDuringScan,
    UnavailableCatalogParent,
    UnsupportedCatalogName,
    UnsupportedReparse,
    UnverifiedCatalogRecords,
    ChangeTrackingUnavailable,
    StandardAccessDenied,
    StandardMissingOrChanged,
    StandardMetadataFailure,
    StandardDirectoryChanged,
    Cancelled
}
