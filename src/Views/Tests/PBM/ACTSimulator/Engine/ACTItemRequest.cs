/*
 * One trial item; only IsCurrentLevel items drive promotion and demotion.
 */
namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

public readonly record struct ACTItemRequest(ACTItemType Type, int Level, bool IsCurrentLevel);
