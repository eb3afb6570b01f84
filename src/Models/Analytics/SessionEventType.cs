/*
 * App lifecycle events, from opening to closing, plus a heartbeat marker.
 */
namespace QuadeLia.Models.Analytics;

public enum SessionEventType
{
    AppOpened,
    AppClosed,
    AppMinimized,
    AppRestored,
    AppHeartbeat
}
