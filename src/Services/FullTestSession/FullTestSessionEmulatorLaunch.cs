/*
 * Plain data holders. One is the resolved activation (route, endpoint, profile root, project and
 * region) that is handed to runtime activation. The other is an emulator launch plan, whose
 * Requested and IsValid flags drive route selection.
 */
using System;
using System.Text.Json;
using QuadeLia.Models;

namespace QuadeLia.Services.FullTestSession
{
    public sealed class FullTestSessionRuntimeActivation
    {
        public FullTestCloudRoute Route { get; init; }
        public string ProfileRoot { get; init; } = "";
        public string ProjectId { get; init; } = "";
        public string Region { get; init; } = "";
        public Uri Endpoint { get; init; }
    }

    public sealed class FullTestSessionEmulatorLaunch
    {
        public const string EmulatorProjectId = "demo-astb-fulltest";
        public bool Requested { get; init; }
        public bool IsValid { get; init; }
        public string FunctionsBaseUrl { get; init; } = "";
        public string ProjectId { get; init; } = "";
        public string Region { get; init; } = "";
        public string StateRoot { get; init; } = "";
        /// <summary>
        /// Every field keeps its default, so Requested and IsValid are false and route resolution
        /// treats this the same as having no plan.
        /// </summary>
        public static FullTestSessionEmulatorLaunch NotRequested { get; } = new();
    }
}
