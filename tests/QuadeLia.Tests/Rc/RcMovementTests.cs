/*
 * Exercises RC target movement: AdaptiveTargetSystem's phase rising with main-target lock time,
 * DifficultySettings scaling thresholds by progression speed, UnifiedTargetMovementSystem held to
 * one axis and inside its bounds, and ReversalCoordinationManager pairing main and azimuth
 * reversal requests within a time window.
 */
using QuadeLia.Views.Tests.PBM.RCSimulator.Models;
using Windows.Foundation;
using Xunit;

namespace QuadeLia.Tests.Rc;

public class RcMovementTests
{
    /// <summary>
    /// The same 12 s of lock lands in a different phase at each speed, so the phase thresholds
    /// depend on the speed setting.
    /// </summary>
    [Theory]
    [InlineData(ProgressionSpeed.Normal, TargetMovementPhase.Sprint)]
    [InlineData(ProgressionSpeed.VerySlow, TargetMovementPhase.Aggressive)]
    [InlineData(ProgressionSpeed.VeryFast, TargetMovementPhase.Expert)]
    public void AdaptivePhaseRisesWithLockTimeScaledByProgressionSpeed(ProgressionSpeed speed, TargetMovementPhase expected)
    {
        // Each update below passes a 0.5 s step and a running time from 0 to 11.5, so 24 × 0.5 =
        // 12.0 s of lock is recorded.
        var system = new AdaptiveTargetSystem();
        system.DifficultyConfig.SetProgressionSpeed(speed);

        // 12 s of unbroken lock on the main target; the azimuth target is never locked.
        for (int i = 0; i < 24; i++)
            system.Update(0.5, i * 0.5, mainTargetLocked: true, azimuthTargetLocked: false);

        var stats = system.GetPerformanceStats();
        Assert.Equal(12.0, stats.mainLockTime);
        Assert.Equal(expected, stats.mainPhase);
        Assert.Equal(TargetMovementPhase.Gentle, stats.azimuthPhase);
        // Without any lock, the azimuth target stays Gentle and does not move sideways.
        Assert.Equal(0, system.GetAzimuthTargetVelocity().X);
    }

    /// <summary>
    /// Threshold 10 becomes 20 at VerySlow and 7 at Fast; an undefined speed such as 99 leaves it
    /// at 10.
    /// </summary>
    [Theory]
    [InlineData(ProgressionSpeed.VerySlow, 20.0)]
    [InlineData(ProgressionSpeed.Fast, 7.0)]
    [InlineData((ProgressionSpeed)99, 10.0)]
    public void DifficultySettingsScaleThresholds(ProgressionSpeed speed, double expected)
    {
        var settings = new DifficultySettings();
        settings.SetProgressionSpeed(speed);
        // Compared to 6 decimal places, because the scaled threshold is a double.
        Assert.Equal(expected, settings.ApplyToThreshold(10.0), 6);
    }

    [Fact]
    public void VerticalOnlyTargetKeepsItsColumnAndStaysInBounds()
    {
        var bounds = new MovementBounds(100, 140, 0, 300);
        // The start point (120, 150) must keep X at 120 and Y between bounds.Top and bounds.Bottom
        // on every frame.
        var system = new UnifiedTargetMovementSystem(bounds, new Point(120, 150), MovementAxisMode.VerticalOnly);
        system.SetReversalCoordinator(new ReversalCoordinationManager(new RCMovementTuning()));

        for (int i = 0; i < 3000; i++)
        {
            // 3000 frames at 1/60 s make 50 s, with lock held for 150 of every 200 frames, so both
            // locked and unlocked stretches are covered.
            system.Update(1.0 / 60.0, isTargetLocked: i % 200 < 150, trackingQuality: 0.9);
            var p = system.GetPosition();
            Assert.Equal(120, p.X);
            Assert.InRange(p.Y, bounds.Top, bounds.Bottom);
            Assert.Equal(0, system.GetVelocity().X);
        }
    }

    [Fact]
    public void ReversalRequestsPairWithinTheSynchronizationWindow()
    {
        // A percentage of 1.0 puts every request into coordination, and 0.5 s is how long a
        // request waits for its partner.
        var tuning = new RCMovementTuning { CoordinatedReversalPercentage = 1.0, ReversalSynchronizationWindow = 0.5 };
        var manager = new ReversalCoordinationManager(tuning);

        Assert.False(manager.RequestMainTargetReversal()); // waits for the azimuth target
        manager.Update(0.2);
        // 0.2 s is inside the 0.5 s window, so this request pairs with the waiting main request.
        Assert.True(manager.RequestAzimuthTargetReversal()); // pairs inside the window

        Assert.False(manager.RequestMainTargetReversal());
        manager.Update(0.6); // the request expires
        // After 0.6 s, past the window, this request has nothing to pair with and returns false.
        Assert.False(manager.RequestAzimuthTargetReversal());

        // Advancing by MaxCoordinatedReversalInterval raises a pending coordinated reversal, which
        // stays until it is cleared.
        manager.Update(tuning.MaxCoordinatedReversalInterval);
        Assert.True(manager.IsCoordinatedReversalPending());
        manager.ClearCoordinatedReversalPending();
        Assert.False(manager.IsCoordinatedReversalPending());

        tuning.EnableCoordinatedReversals = false;
        // With coordination off, a main request is granted at once instead of waiting.
        Assert.True(manager.RequestMainTargetReversal());
    }
}
