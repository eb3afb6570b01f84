using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace QuadeLia.Views.Tests.PBM;

/// <summary>
/// The graphics device of the DLT, TI and UAV hosts. MonoGame DesktopGL builds a device on the SDL
/// window of a Game, so a Game that never runs is made once and its GraphicsDeviceManager creates
/// the device. The hosts render into render targets of their own; the device is shared for the
/// life of the program, so no host disposes it.
/// </summary>
public static class MonoGameDevice
{
    private static GraphicsDeviceManager? manager;

    /// <summary>
    /// The device with its back buffer reset to the host's parameters (the scenes lay out by its
    /// viewport). Called on the UI thread: MonoGame makes its GL calls on the thread that first used it.
    /// </summary>
    public static GraphicsDevice Get(PresentationParameters parameters)
    {
        if (manager == null)
        {
            var created = new GraphicsDeviceManager(new Game()) { GraphicsProfile = GraphicsProfile.HiDef };
            ((IGraphicsDeviceManager)created).CreateDevice();
            manager = created;
        }
        manager.GraphicsDevice.Reset(parameters);
        return manager.GraphicsDevice;
    }
}
