/*
 * Decides whether this machine may drive a networked entity, and builds an identifier from the
 * entity's ID and a caller token.
 */
using System;
using LabFusion.Entities;
using LabFusion.Network;

namespace SLTCore.Fusion;

public static class FusionAgentAuthority
{
    /// <summary>
    /// With no server, any entity, even null, may be driven; otherwise only the host may, for a
    /// live registered entity it owns.
    /// </summary>
    public static bool CanDrive(NetworkEntity entity)
        => !NetworkInfo.HasServer || (NetworkInfo.IsHost && entity is not null && entity.IsRegistered && !entity.IsDestroyed && entity.IsOwner);

    public static string AgentId(NetworkEntity entity, string sharedSpawnToken)
    {
        if (entity is null || !entity.IsRegistered || string.IsNullOrWhiteSpace(sharedSpawnToken) || sharedSpawnToken.Length > 48)
            throw new ArgumentException("A registered entity and a shared per-spawn token are required");
        return "fusion:" + entity.ID + ":" + sharedSpawnToken;
    }
}
