/*
 * Implements the SLTCore agent interface by adding every callback it receives to a list, so a
 * caller can check afterwards which routes, replicated routes, map revisions and authority changes
 * arrived, in order. Feet reads Root's position on each call.
 */
using System.Collections.Generic;
using SLTCore;
using SLTCore.Core;
using UnityEngine;

namespace Example;

/// <summary>An NPC AI's side of SLTCore: a body with its own collider that keeps what it is told.</summary>
public sealed class Npc : ISLTAgent
{
    public Npc(Host host, string id, Vector3 feet, bool movementAuthority = true)
    {
        Id = id;
        Root = host.Box(id, feet, new Vector3(.5f, 1.7f, .5f)).transform;
        // Host.Box puts the object's position at feet, so this offset lifts the 1.7-tall collider
        // above it: with feet at y 0 the bounds run from y 0 to 1.7.
        Root.GetComponentsInChildren<Collider>()[0].center = Vector3.up * .85f;
        HasMovementAuthority = movementAuthority;
    }
    public string Id { get; }
    public V3 Feet => new(Root.position.x, Root.position.y, Root.position.z);
    public AgentProfile Profile { get; } = new();
    public Transform Root { get; }
    public bool HasMovementAuthority { get; set; }
    public List<PathResult> Routes { get; } = new();
    public List<PathResult> ReplicatedRoutes { get; } = new();
    public List<long> MapRevisions { get; } = new();
    public List<bool> AuthorityNotices { get; } = new();
    public void OnNavigation(PathResult result) => Routes.Add(result);
    public void OnReplicatedNavigation(PathResult result) => ReplicatedRoutes.Add(result);
    public void OnMapChanged(long revision) => MapRevisions.Add(revision);
    public void OnAuthorityChanged(bool authoritative) => AuthorityNotices.Add(authoritative);
}
