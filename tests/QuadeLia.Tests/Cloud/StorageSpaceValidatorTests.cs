using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// The storage check that CloudContentManager runs before a content download.
/// </summary>
public class StorageSpaceValidatorTests
{
    [Fact]
    public void DownloadLargerThanTheDriveIsRefusedWithItsShortfall()
    {
        var validator = StorageSpaceValidator.Instance;
        var info = validator.ValidateStorageForDownload(long.MaxValue / 4);

        Assert.Equal(StorageValidationResult.InsufficientSpace, info.Result);
        // The shortfall keeps the 500 MB minimum free after the download and its 100 MB buffer.
        Assert.Equal(500L * 1024 * 1024 - info.SpaceAfterDownload, info.Shortfall);
        Assert.Equal(info.FreeSpace - long.MaxValue / 4 - 100L * 1024 * 1024, info.SpaceAfterDownload);
    }
}
