using System;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>Immutable run configuration for a synchronous loop. Full uses the shared
/// full profile (attempts + sec/attempt) plus QA session overrides.</summary>
public sealed record ACTRunConfig(
    ACTMode Mode,
    ACTItemTypesSetting ItemTypes,
    bool Hints,
    bool Explain,
    int AttemptSeconds,
    int Attempts,
    ACTEffectiveProfile Profile,
    uint Seed,
    int? LastPracticeHighestLevel = null)
{
    /// <summary>
    /// Practice always has one attempt, and its seconds are clamped by the profile.
    /// </summary>
    public static ACTRunConfig Practice(ACTItemTypesSetting itemTypes, bool hints, bool explain,
        int seconds, ACTEffectiveProfile profile, uint seed, int? lastHighestLevel) =>
        new(ACTMode.Practice, itemTypes, hints, explain,
            profile.Values.ClampedPracticeSeconds(seconds), 1, profile, seed, lastHighestLevel);

    /// <summary>Scored duration = profile seconds with optional debug override; practice resume ignored.</summary>
    public static ACTRunConfig Full(ACTEffectiveProfile profile, uint seed)
    {
        // The full-profile seconds pass through the QA override hook, which may replace them.
        int duration = QuadeLia.Models.FullAstbQaOverrides.SessionDuration(
            profile.Values.FullAttemptSeconds);
        // Full runs always use mixed item types, with hints and explanations off, and have no
        // practice level.
        return new ACTRunConfig(ACTMode.Full, ACTItemTypesSetting.Mixed, false, false,
            duration, profile.Values.FullAttempts, profile, seed);
    }
}

/// <summary>One graded item.</summary>
public sealed record ACTItemEvent(
    int Seq, int Attempt, ACTItemType Type, int Level,
    ACTSide CorrectSide, ACTSide AnsweredSide, bool Correct,
    int ReactionMs, bool Hints, bool ExplainShown);
