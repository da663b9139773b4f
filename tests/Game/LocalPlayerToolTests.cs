/*
 * Tests LocalPlayerTool.AttachOnSpawn on bare Character objects. For the local player it adds a
 * named child at the given local position with the given component. A second call with the same
 * name returns null. Characters that are not players, or whose authority mask is 2, get nothing
 * attached.
 */
using AskaShared.Game;
using SSSGame;
using UnityEngine;
using Xunit;

namespace AskaConfigForge.Tests;

// The shared kit's attach-to-the-local-player call.
[Collection("BepInEx")]
public class LocalPlayerToolTests
{
    private sealed class Marker : MonoBehaviour { }

    /// <summary>
    /// Only isPlayer and localAuthorityMask are set. Mask 1 is the local player here and mask 2
    /// another machine's.
    /// </summary>
    private static Character Spawn(bool isPlayer, int authorityMask)
    {
        var character = new GameObject("Character").AddComponent<Character>();
        character.isPlayer = isPlayer;
        character.localAuthorityMask = authorityMask;
        return character;
    }

    [Fact]
    public void AttachesTheNamedObjectUnderTheLocalPlayerOnce()
    {
        var player = Spawn(true, 1);

        var attached = LocalPlayerTool.AttachOnSpawn(player, null, "ModMarker", new Vector3(0, 2, 0), typeof(Marker));

        Assert.NotNull(attached);
        Assert.Same(attached.transform, player.transform.Find("ModMarker"));
        Assert.Equal(new Vector3(0, 2, 0), attached.transform.localPosition);
        Assert.NotNull(attached.GetComponent<Marker>());

        // A repeat with the same name returns null and adds no second child, so the count stays 1.
        Assert.Null(LocalPlayerTool.AttachOnSpawn(player, null, "ModMarker", Vector3.zero, typeof(Marker)));
        Assert.Equal(1, player.transform.childCount);
    }

    [Theory]
    [InlineData(false, 1)] // not a player
    [InlineData(true, 2)]  // another machine's player
    public void RefusesACharacterThatIsNotTheLocalPlayer(bool isPlayer, int authorityMask)
    {
        var character = Spawn(isPlayer, authorityMask);

        Assert.Null(LocalPlayerTool.AttachOnSpawn(character, null, "ModMarker", Vector3.zero, typeof(Marker)));
        // A refused character keeps no children.
        Assert.Equal(0, character.transform.childCount);
    }
}
