using System;
using System.Security.Cryptography;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>
/// The seeded source behind every draw of a run (types, levels, sides, colours, block order).
/// The same seed and the same call order give the same sequence, so a run can be replayed from the
/// seed its telemetry carries.
/// </summary>
public sealed class ACTRandom
{
    private uint _state;

    public ACTRandom(uint seed)
    {
        Seed = seed;
        _state = seed;
    }

    public uint Seed { get; }

    /// <summary>A new seed for a run, from the system's random source.</summary>
    public static uint FreshSeed() => BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);

    /// <summary>The next 32 random bits (a mulberry32 step, so any seed, 0 included, works).</summary>
    public uint NextUInt()
    {
        unchecked
        {
            _state += 0x6D2B79F5;
            uint z = _state;
            z = (z ^ (z >> 15)) * (z | 1);
            z ^= z + (z ^ (z >> 7)) * (z | 61);
            return z ^ (z >> 14);
        }
    }

    /// <summary>A whole number from 0 up to, but not including, <paramref name="upperBound"/>.</summary>
    public int NextInt(int upperBound)
    {
        if (upperBound <= 0)
            throw new ArgumentOutOfRangeException(nameof(upperBound), "the bound must be positive");
        return (int)((NextUInt() * (ulong)upperBound) >> 32);
    }
}
