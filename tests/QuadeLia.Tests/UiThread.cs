using System.Collections.Concurrent;

namespace QuadeLia.Tests;

/// <summary>
/// Test helper. One thread with a synchronization context of its own, standing in for the UI thread
/// the simulator hosts run on: MonoGame makes its GL calls only on the thread that first used it, and
/// the scenes' awaits come back to it as they do on the UI thread.
/// </summary>
internal sealed class UiThread : SynchronizationContext
{
    private static readonly BlockingCollection<Action> Work = Start();

    private static BlockingCollection<Action> Start()
    {
        var work = new BlockingCollection<Action>();
        new Thread(() =>
        {
            SetSynchronizationContext(new UiThread());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true }.Start();
        return work;
    }

    public override void Post(SendOrPostCallback d, object? state) => Work.Add(() => d(state));

    public static Task Run(Func<Task> body)
    {
        var done = new TaskCompletionSource();
        Work.Add(async () =>
        {
            try { await body(); done.SetResult(); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }
}
