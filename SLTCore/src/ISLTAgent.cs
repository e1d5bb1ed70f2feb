using SLTCore.Core;
using UnityEngine;

namespace SLTCore
{
    // Implement on an AI agent to opt into navigation. The path result is reported
    // back here.
    public interface ISLTAgent
    {
        string Id { get; }
        V3 Feet { get; }                   // current movement base position
        AgentProfile Profile { get; }      // steering profile
        Transform Root { get; }            // the agent's root transform
        /// <summary>
        /// Only an agent reporting movement authority is expected to act on navigation results.
        /// </summary>
        bool HasMovementAuthority { get; }
        void OnNavigation(PathResult result); // navigation result / failure feedback

        // Replicated actors receive these as state observations only.
        void OnReplicatedNavigation(PathResult result) { }
        /// <summary>
        /// Default no-op bodies let implementers skip these notices; revision identifies the map
        /// change.
        /// </summary>
        void OnMapChanged(long revision) { }
        void OnAuthorityChanged(bool authoritative) { }
    }
}
