/*
 * Checks two things in FirestoreService: the consultation document built from form fields plus
 * caller extras, with the gateway copy derived from it, and a write/read round trip against a
 * throwaway project id. The second test swaps the process-wide project id and rebuilds the shared
 * instance's connection. Afterwards it restores both and deletes that project's local folder.
 */
using Google.Cloud.Firestore;
using QuadeLia.Services;
using Xunit;

namespace QuadeLia.Tests.Cloud;

/// <summary>
/// FirestoreService: the consultation document it builds, and its write/read check through the
/// Firestore replacement kept on this machine.
/// </summary>
public class FirestoreServiceTests
{
    [Fact]
    public void ConsultationExtrasCannotOverrideFixedFieldsAndTheGatewayCopyHasNoTimestamps()
    {
        var extra = new Dictionary<string, object?> { ["platform"] = "Other", ["preferredTime"] = "morning" };

        // The client name is passed as null, so the document falls back to "Unknown Client". The
        // extras try to replace "platform", but the fixed value "Windows" wins, while
        // preferredTime, which has no fixed field, is carried over as given.
        var document = FirestoreService.BuildConsultationDocumentData("c-1", null!, "a@b.c", null, "OAR", extra);
        var gateway = FirestoreService.BuildConsultationGatewayPayload(document);

        Assert.Equal("Windows", document["platform"]);
        Assert.Equal("Unknown Client", document["clientName"]);
        Assert.Equal("morning", document["preferredTime"]);
        Assert.False(gateway.ContainsKey("createdAt") || gateway.ContainsKey("updatedAt"));
        Assert.True(document.ContainsKey("updatedAt"));
    }

    [Fact]
    public async Task WriteReadCheckStoresTheProbeAndReadsItBack()
    {
        // A fresh project id per run keeps this test's stored data apart from any earlier run.
        string project = "cloud-test-" + Guid.NewGuid().ToString("N");
        string previous = FirestoreService.FirebaseProjectId!;
        FirestoreService.FirebaseProjectId = project;
        try
        {
            FirestoreService.Instance.ReinitializeConnection();

            Assert.True(await FirestoreService.Instance.VerifyCanonicalUserDataWriteReadAsync());
            var snapshot = await FirestoreDb.Create(project)
                .Collection(FirestoreService.CANONICAL_USER_DATA_COLLECTION).Document("test-doc").GetSnapshotAsync();
            Assert.True(snapshot.Exists);
        }
        finally
        {
            FirestoreService.FirebaseProjectId = previous;
            FirestoreService.Instance.ReinitializeConnection();
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FirestoreLocal", project);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, recursive: true);
            }
        }
    }
}
