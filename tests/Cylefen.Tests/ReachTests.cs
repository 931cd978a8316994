/*
 * Checks the extended reach of the local player. A collider at 7 m is hovered and one at 7.6 m is
 * not. After the plugin is destroyed, the same 7 m collider is out of reach again.
 */
using UnityEngine;
using Xunit;

namespace Cylefen.Tests;

public class ReachTests
{
    [Fact]
    public void LocalPlayerReachesHalfAgainFarther()
    {
        using var host = new PluginHost().World();
        var chest = host.Add<SphereCollider>("chest", new Vector3(7f, 0f, 0f));
        Assert.Same(chest.gameObject, host.Player.GetHoverObject());
        chest.transform.position = new Vector3(7.6f, 0f, 0f);
        Assert.Null(host.Player.GetHoverObject());

        chest.transform.position = new Vector3(7f, 0f, 0f);
        Object.Destroy(host.Plugin.gameObject);
        Assert.Null(host.Player.GetHoverObject());
    }
}
