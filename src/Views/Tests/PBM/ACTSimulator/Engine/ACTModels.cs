namespace QuadeLia.Views.Tests.PBM.ACTSimulator.Engine;

/// <summary>One run held for upload, and whether it has already left the device.</summary>
public sealed record ACTStoredSession(string Key, ACTSessionRecord Record, bool IsPushed);

/// <summary>One document waiting to be uploaded, with the key it is stored under.</summary>
public sealed record ACTUploadItem(string Key, ACTSessionRecord Document);
