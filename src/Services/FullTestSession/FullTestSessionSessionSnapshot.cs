/*
 * Value that pairs an account uid with its session generation number.
 */
namespace QuadeLia.Services.FullTestSession
{
    public readonly record struct FullTestSessionSessionSnapshot(string Uid, long Generation);
}
