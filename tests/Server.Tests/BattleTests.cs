/*
 * Plays battles end to end through TestClient against the running server. The first joiner hosts a
 * room and sits in seat 0, and the second sits in seat 2, so the coins start at (4,0) and (-4,0).
 * The tests check coin positions, turns and gold after each move.
 */
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

public class BattleTests
{
    [Fact]
    public async Task BattleEndsWhenACoinIsKnockedOff()
    {
        using var host = await TestClient.SignedIn();
        using var other = await TestClient.SignedIn();
        await host.Join("n100");
        await other.Join("n100");
        // Seat 0 is the first seated seat, so the host moves first.
        Assert.Equal(0, (int)(await Start(host, other))["Turn"]);

        // It is not this player's turn, so the move has no effect.
        await other.Send("PacketClientInput", new { Pos = new { X = 12.5f, Y = 0f } });
        // Coin 0 goes from 4 to -4.5, 0.5 from coin 2, which is pushed by -4.25 to -8.25. That is
        // past radius 8, so one coin is left.
        await host.Send("PacketClientInput", new { Pos = new { X = -8.5f, Y = 0f } });
        await host.WaitRoom(e => e["OnPlayUserIds"].Values<int>().All(id => id == -1));
        var end = await host.WaitBattle(e => !(bool)e["IsRunning"]);
        Assert.Equal(-4.5f, (float)end["Coins"][0]["X"]);
        Assert.Equal(new[] { true, false, false, false }, end["OnBoard"].Values<bool>());
        // The n100 price of 100 moved from the loser to the winner.
        Assert.Equal(50100, await host.Gold());
        Assert.Equal(49900, await other.Gold());
    }

    [Fact]
    public async Task KnockThatLeavesTheCoinOnTheBoardPassesTheTurn()
    {
        using var host = await TestClient.SignedIn();
        await host.Join("n100");
        // Readying alone starts a battle with one seat filled, which ends at once.
        await host.Send("PacketReqReady");
        await host.WaitBattle(e => !(bool)e["IsRunning"]);

        using var other = await TestClient.SignedIn();
        await other.Join("n100");
        await Start(host, other);
        // Coin 0 lands at -3.5, 0.5 from coin 2, which is pushed by -3.75 to -7.75 and stays on
        // the board, so the turn goes to seat 2.
        await host.Send("PacketClientInput", new { Pos = new { X = -7.5f, Y = 0f } });
        var state = await host.WaitBattle(e => (int)e["Turn"] == 2);
        Assert.True((bool)state["IsRunning"]);
        Assert.Equal(-7.75f, (float)state["Coins"][2]["X"]);
        Assert.Equal(50000, await host.Gold());
        Assert.Equal(50000, await other.Gold());
    }

    [Fact]
    public async Task AdminPhysics()
    {
        using var admin = await TestClient.SignedIn(isAdmin: true);
        using var other = await TestClient.SignedIn();
        await admin.Send("PacketReqJoinRoom", new { CoinPriceType = "n10000" });
        // The saved values were deleted at startup, so the default power of 1 applies.
        Assert.Equal(1f, (float)(await admin.Wait("PacketPhysics"))["Physics"]["Power"]);
        await other.Join("n10000");

        await admin.Send("PacketPhysics", new { Physics = new { Power = 2f, Bounciness = 0.5f } });
        await admin.Send("PacketSavePhysics");
        // Power 3 is set but not saved; the other player's 100 and its save do not take effect.
        await admin.Send("PacketPhysics", new { Physics = new { Power = 3f, Bounciness = 0.5f } });
        await other.Send("PacketPhysics", new { Physics = new { Power = 100f, Bounciness = 0.5f } });
        await other.Send("PacketSavePhysics");
        await Start(admin, other);
        await admin.Send("PacketClientInput", new { Pos = new { X = -1f, Y = 0f } });
        // The battle used power 3: 4 + (-1 × 3) = 1.
        Assert.Equal(1f, (float)(await admin.WaitBattle(e => (int)e["Turn"] == 2))["Coins"][0]["X"]);

        await admin.Send("PacketReqExitRoom");
        await admin.Gold();
        await other.Send("PacketReqExitRoom");
        await other.Gold();
        await admin.Send("PacketReqJoinRoom", new { CoinPriceType = "n10000" });
        // A new room's battle awakes with the saved power of 2, not the unsaved 3.
        Assert.Equal(2f, (float)(await admin.Wait("PacketPhysics"))["Physics"]["Power"]);
        // Saves the default power again.
        await admin.Send("PacketPhysics", new { Physics = new { Power = 1f, Bounciness = 0.5f } });
        await admin.Send("PacketSavePhysics");
    }

    // The other player readies, then the host starts the battle.
    static async Task<JObject> Start(TestClient host, TestClient other)
    {
        await other.Send("PacketReqReady");
        // The server must show the other player as ready before the host readies.
        await host.WaitRoom(e => e["ReadyList"].Values<bool>().Contains(true));
        await host.Send("PacketReqReady");
        return await host.WaitBattle(e => (bool)e["IsRunning"]);
    }
}
