using System.Runtime.InteropServices;
using QuadeLia.SDL3;
using Xunit;

namespace QuadeLia.Tests.Gamepads;

/// <summary>
/// The wrapper over SDL3 that the controller manager starts and resets. The code names the Windows
/// library (SDL3.dll); here the same library from the SDL3 package is libSDL3.so.
/// </summary>
public class SdlWrapperTests
{
    static SdlWrapperTests() =>
        NativeLibrary.SetDllImportResolver(typeof(SDL3Native).Assembly, (name, assembly, path) =>
            name == "SDL3.dll" ? NativeLibrary.Load("libSDL3.so", assembly, path) : IntPtr.Zero);

    [Fact]
    public void QuitLeavesSdlRunningForTheHostThatStartedIt()
    {
        Assert.True(SDL3Native.SDL_Init(SDL3Native.SDL_INIT_JOYSTICK));
        try
        {
            Assert.True(SDL3Wrapper.Initialize());
            SDL3Wrapper.Quit();

            Assert.NotEqual(0u, SDL3Native.SDL_WasInit(0) & SDL3Native.SDL_INIT_JOYSTICK);
        }
        finally
        {
            SDL3Native.SDL_Quit();
        }
    }
}
