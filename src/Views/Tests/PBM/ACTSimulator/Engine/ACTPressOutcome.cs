/*
 * Holds one press's side, correctness, reaction time, score change and explain flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public sealed record ACTPressOutcome(
    ACTSide Side, bool Correct, int ReactionMs, int ScoreDelta, bool OpensExplain);
