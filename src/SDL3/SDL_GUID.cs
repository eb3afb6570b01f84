/*
 * Holds a 16-byte SDL GUID, marshaled inline as a fixed-size byte array.
 */
using System.Runtime.InteropServices;

namespace QuadeLia.SDL3;

public struct SDL_GUID
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] data;
}
