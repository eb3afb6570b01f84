using System.Text.Json;

namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>The parts of a gateway response that the ACT sync, telemetry and profile rules read.</summary>
public sealed record ACTGatewayReply(bool IsSuccess, int StatusCode, JsonElement Payload);

/// <summary>What one pushed batch of sessions came to: confirmed (its keys are marked pushed),
/// rejected (the pass goes on with the next batch), or stop (the pass ends; the next pass
/// re-derives what is left).</summary>
public enum ACTBatchVerdict { Confirmed, Rejected, Stop }

/// <summary>How far an ACT account-data deletion got, weakest first: not attempted (no request left
/// the device), rejected by the server, ambiguous (it may have gone through), deleted.</summary>
public enum ACTDeletionOutcome { NotAttempted, Rejected, Ambiguous, Deleted }
