using System;

namespace QuadeLia.Services;

public sealed class ContentUpdateEventArgs : EventArgs
{
    public string Version { get; set; }
    public DateTime UpdateTime { get; set; }
    public bool RequiresReload { get; set; }
}

/// <summary>
/// Notification service for content updates to trigger cache invalidation and UI refresh.
/// Emitted after successful cloud sync completes (Windows).
/// </summary>
public sealed class ContentUpdateNotificationService
{
    public event EventHandler<ContentUpdateEventArgs> ContentUpdated;
    public event EventHandler LessonCacheInvalidated;
    public event EventHandler TestQuestionCacheInvalidated;
    public event EventHandler ImageCacheInvalidated;

    private static ContentUpdateNotificationService _instance;
    private static readonly object InstanceLock = new object();

    private ContentUpdateNotificationService() { }

    public static ContentUpdateNotificationService Instance
    {
        get
        {
            // Double-checked so the lock is taken only while the instance is still being created.
            if (_instance == null)
            {
                lock (InstanceLock)
                {
                    _instance ??= new ContentUpdateNotificationService();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Notify all subscribers that content has been updated.
    /// Call this after a successful sync that downloaded updated data.
    /// </summary>
    public void NotifyContentUpdated(string version, bool requiresReload = true)
    {
        var args = new ContentUpdateEventArgs
        {
            Version = version,
            UpdateTime = DateTime.UtcNow,
            RequiresReload = requiresReload
        };

        try
        {
            // A throwing handler stops the handlers after it in the invocation list, and its error
            // is swallowed.
            ContentUpdated?.Invoke(this, args);
        }
        catch (Exception)
        {
            /* Ignore handler errors */
        }
    }

    /// <summary>
    /// Notify that lesson cache has been invalidated.
    /// </summary>
    public void NotifyLessonCacheInvalidated()
    {
        try
        {
            LessonCacheInvalidated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            /* Ignore handler errors */
        }
    }

    /// <summary>
    /// Notify that test question cache has been invalidated.
    /// </summary>
    public void NotifyTestQuestionCacheInvalidated()
    {
        try
        {
            TestQuestionCacheInvalidated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            /* Ignore handler errors */
        }
    }

    /// <summary>
    /// Notify that image cache has been invalidated.
    /// </summary>
    public void NotifyImageCacheInvalidated()
    {
        try
        {
            ImageCacheInvalidated?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception)
        {
            /* Ignore handler errors */
        }
    }

    /// <summary>
    /// Invalidate all cached data. Called on significant content updates.
    /// </summary>
    public void NotifyAllCachesInvalidated(string version)
    {
        // The caches are invalidated before ContentUpdated fires, so a reload handler reads fresh
        // data.
        NotifyLessonCacheInvalidated();
        NotifyTestQuestionCacheInvalidated();
        NotifyImageCacheInvalidated();
        NotifyContentUpdated(version, requiresReload: true);
    }

    private int GetInvocationCount(EventHandler handler)
    {
        if (handler == null) return 0;
        return handler.GetInvocationList().Length;
    }

    private int GetInvocationCount<T>(EventHandler<T> handler) where T : EventArgs
    {
        if (handler == null) return 0;
        return handler.GetInvocationList().Length;
    }
}
