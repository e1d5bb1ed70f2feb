using SLTCore.Core;
using Xunit;

namespace SLTCore.Tests;

public class PathTests
{
    [Fact]
    public void A_registered_agent_gets_a_route_across_the_mapped_floor()
    {
        using var world = new World();
        var npc = world.Agent("npc", 0, -3);
        PathResult? result = null;
        world.Service.RequestPath(npc.Id, npc.Feet, new V3(1, 0, 3), npc.Profile, r => result = r);
        Assert.True(world.Host.RunUntil(() => result != null, 900));
        Assert.True(result!.CanExecute, result.Status + " " + result.Reason);
        Assert.Equal(PathStatus.Complete, result.Status);
        Assert.Equal(new V3(1, 0, 3), result.Points[^1].Feet);
        Assert.Same(result, npc.Routes[0]);
    }
}
