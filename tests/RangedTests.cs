/*
 * Checks the archer behaviour the plug-in adds: an extended range check, fleeing while reloading
 * and turning back for the shot, the cases where the archer must not flee, and holding fire when a
 * friend stands in the line of fire.
 */
using Landfall.TABS;
using SmarterAI;
using UnityEngine;
using Xunit;

public class RangedTests : BattleTest
{
    [Fact]
    public void TargetWithinExtendedRangeCountsAsInRangeAndTheRangeIsRestored()
    {
        var bow = Bow(20f);
        var archer = Spawn("Archer", Team.Red, 30, -30, bow);
        Spawn("Footman", Team.Blue, 30, -4, Sword());   // 1.3 x range away
        Settle();
        // A cooldown of 1 would stop the stub's SetAttackTarget from attacking. The single shot
        // shows the patched path got past that check, and the value reads 0 afterwards.
        archer.InRangeAttackCooldown = 1f;
        Play(1, archer);
        Assert.Equal(1, bow.shotsFired);
        Assert.Equal(0f, archer.InRangeAttackCooldown);
        // The range extended for the in-range check reads 20 again once the frame is over.
        Assert.Equal(20f, bow.maxRange);
    }

    [Fact]
    public void ReloadingArcherFleesTurnsBackOnceReloadedAndHoldsForTheShot()
    {
        var bow = Bow(20f);
        var archer = Spawn("Archer", Team.Red, -30, -30, bow);
        Spawn("Footman", Team.Blue, -30, -22, Sword());   // inside the 15 m trigger
        Settle();
        var brain = archer.GetComponent<SmartBrain>();
        Play(1, archer);
        Assert.Equal(1, bow.shotsFired);
        Assert.True(brain.SuppressAttack);
        Assert.True(archer.data.lookDirectionIntent.z < -0.99f);   // away from the enemy
        Assert.Equal(0f, archer.data.movementSpeed);               // turning first

        // Plays at most 300 frames, stopping once the brain no longer suppresses the attack.
        for (int i = 0; i < 300 && brain.SuppressAttack; i++) Play(1, archer);
        Assert.Equal(1, bow.shotsFired);                           // no shot while fleeing or turning back
        // The archer has moved more than 3 m back from its start at z = -30.
        Assert.True(archer.data.mainRig.position.z < -33f);
        Play(1, archer);
        Assert.Equal(2, bow.shotsFired);
        Assert.True(archer.data.lookDirectionIntent.z > 0.99f);    // facing the enemy
        Assert.Equal(0f, archer.data.movementSpeed);
    }

    [Theory]
    [InlineData("off the map")]
    [InlineData("no ground")]
    [InlineData("wall")]
    [InlineData("short range")]
    [InlineData("melee sidearm")]
    [InlineData("weapon loaded")]
    public void ArcherDoesNotFlee(string why)
    {
        float x = 20f, y = 1f, z = 0f;
        // The archer is about 58.9 m from the centre of the 60 m map. A step away from the enemy,
        // toward higher z, leaves the circle, although the square ground still extends there.
        if (why == "off the map") { x = 45f; z = 38f; }   // ground beyond the map circle
        // Both units stand at y = 6 on a box whose top is at 5 and which spans z from -10 to 2.
        // The archer at z = 0 has only 2 m of platform behind it.
        if (why == "no ground") { y = 6f; MapBox(new Vector3(x, 2.5f, -4f), new Vector3(4f, 5f, 12f)); }
        // A 3 m high wall 4 m behind the archer, across its line of retreat.
        if (why == "wall") MapBox(new Vector3(x, 1.5f, 4f), new Vector3(4f, 3f, 0.5f));
        var bow = Bow(why == "short range" ? 8f : 20f);
        var archer = Spawn("Archer", Team.Red, x, z, bow, why == "melee sidearm" ? Sword() : null, y);
        Spawn("Footman", Team.Blue, x, z - 6f, Sword(), null, y);
        Settle();
        // This case expects no shot, so the bow stays loaded and there is no reload to flee from.
        if (why == "weapon loaded") archer.InRangeAttackCooldown = 100f;
        var brain = archer.GetComponent<SmartBrain>();
        for (int i = 0; i < 50; i++)
        {
            Play(1, archer);
            Assert.False(brain.SuppressAttack);
        }
        Assert.Equal(why == "weapon loaded" ? 0 : 1, bow.shotsFired);
    }

    [Theory]
    [InlineData(5f, 0)]     // in the line of fire: blocks
    [InlineData(0.5f, 1)]   // nearer than FriendlyObstacleMinDistance
    [InlineData(12f, 1)]    // beyond BlockMaxFraction of the shot
    public void FriendlyInTheLineOfFireBlocksTheShotAndTheArcherStrafes(float friendAhead, int shots)
    {
        var bow = Bow(20f);
        var archer = Spawn("Archer", Team.Red, 40, 20, bow);
        Spawn("Friend", Team.Red, 40, 20 + friendAhead, Sword());
        Spawn("Enemy", Team.Blue, 40, 36, Sword());
        Settle();
        Play(1, archer);
        Assert.Equal(shots, bow.shotsFired);
        // The enemy is 16 m ahead. A friend 5 m ahead blocks the shot. At 0.5 m the friend is too
        // near to count, and at 12 m it stands three quarters of the way along the shot, past the
        // limit. A blocked archer faces sideways and strafes at speed 1.5.
        Assert.Equal(shots == 0, Mathf.Abs(archer.data.lookDirectionIntent.x) > 0.9f);
        Assert.Equal(shots == 0 ? 1.5f : 0f, archer.data.movementSpeed);
    }
}
