namespace QuadeLia.Services;

/// <summary>
/// Platform that last wrote a synced progress record (SyncMetadata.SourcePlatform), stored by
/// name.
/// </summary>
public enum SyncPlatform
{
    Windows,
    Android,
    iOS
}
