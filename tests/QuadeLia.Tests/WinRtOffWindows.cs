using System.Reflection;
using System.Runtime.CompilerServices;

namespace QuadeLia.Tests;

/// <summary>
/// Test helper. Off Windows, WinRT's module object calls COM's MTA-usage functions, which don't exist
/// here: its failed construction leaves a finalizer that crashes the test process at exit. An inert
/// module object stands in, so a WinRT call in the code under test (ApplicationData.Current, ...) fails
/// as a plain exception, which that code already catches.
/// </summary>
internal static class WinRtOffWindows
{
    [ModuleInitializer]
    internal static void Install()
    {
        var type = typeof(WinRT.IObjectReference).Assembly.GetType("WinRT.WinRTModule");
        var field = type?.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
        if (type == null || field == null || field.GetValue(null) != null)
        {
            return;
        }

        var inert = RuntimeHelpers.GetUninitializedObject(type);
        GC.SuppressFinalize(inert);
        field.SetValue(null, inert);
    }
}
