/*
 * Checks sign-up, sign-in, user info, coins, rooms, kicks and error reports over the same live
 * server and WebSocket connections. Each test signs up fresh uniquely named accounts, which start
 * with 50000 gold. Each test waits for the packets it expects and drops the ones it passes over,
 * so the order of its reads matters.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

public class ServerTests
{
    [Fact]
    public async Task ConnectAndDisconnect()
    {
        using var a = await TestClient.SignedIn();
        // Counted first, because clients from earlier tests may still be in the shared ClientList.
        var clients = TestClient.Server.ClientList.Count;
        var b = await TestClient.SignedIn();
        Assert.Equal(clients + 1, TestClient.Server.ClientList.Count);

        await a.Join("n1000");
        await b.Join("n1000");
        await a.WaitRoom(e => e["UserIds"].Values<int>().Contains(b.Id));
        // Closes b without a using block, so its disconnect is what removes it from the room and
        // from ClientList.
        b.Dispose();
        await a.WaitRoom(e => !e["UserIds"].Values<int>().Contains(b.Id));
        Assert.Equal(clients, TestClient.Server.ClientList.Count);
    }

    [Fact]
    public async Task DuplicationCheck()
    {
        using var a = await TestClient.SignedIn();
        Assert.True((bool)(await a.Ask("PacketDuplicationCheck", new { Table = "User", Column = "Name", Check = a.Name }))["IsDuplicated"]);
        // SignedIn uses the same text for name and nickname, so both columns find it.
        Assert.True((bool)(await a.Ask("PacketDuplicationCheck", new { Table = "User", Column = "Nickname", Check = a.Name }))["IsDuplicated"]);
        Assert.False((bool)(await a.Ask("PacketDuplicationCheck", new { Table = "User", Column = "Name", Check = "free" + a.Name }))["IsDuplicated"]);
    }

    [Fact]
    public async Task SignUp()
    {
        using var a = await TestClient.Connect();
        var signUp = new { a.Name, Nickname = a.Name, Password = "pw" };
        var reply = await a.Ask("PacketSignUp", signUp);
        Assert.Equal("PacketSignUpServer", (string)reply["Type"]);
        Assert.True((bool)reply["IsSuccess"]);
        // A second sign-up with the same name is answered with PacketError.
        Assert.Equal("PacketError", (string)(await a.Ask("PacketSignUp", signUp))["Type"]);

        var user = (await a.Ask("PacketSignIn", new { a.Name, Password = "pw" }))["User"];
        Assert.Equal(50000, (int)user["GoldAmount"]);
    }

    [Fact]
    public async Task SignIn()
    {
        using var a = await TestClient.SignedIn();
        var user = (await a.Ask("PacketSignIn", new { a.Name, Password = "pw" }))["User"];
        Assert.Equal(a.Name, (string)user["Name"]);
        Assert.Equal(a.Name, (string)user["Nickname"]);

        // A wrong password still gets PacketUserInfo, with User null.
        var wrong = await a.Ask("PacketSignIn", new { a.Name, Password = "wrong" });
        Assert.Equal("PacketUserInfo", (string)wrong["Type"]);
        Assert.Equal(JTokenType.Null, wrong["User"].Type);
    }

    [Fact]
    public async Task UserInfo()
    {
        using var a = await TestClient.SignedIn();
        using var b = await TestClient.SignedIn();
        Assert.Equal(a.Name, (string)(await a.Ask("PacketReqUserInfo", new { IsMyinfo = true }))["User"]["Name"]);
        Assert.Equal(b.Name, (string)(await a.Ask("PacketReqUserInfo", new { IsMyinfo = false, b.Id }))["User"]["Name"]);
    }

    [Fact]
    public async Task Coins()
    {
        using var a = await TestClient.SignedIn();
        // 50000 plus 50000; PacketSetUserDefault then brings the gold back to 50000.
        Assert.Equal(100000, (int)(await a.Ask("PacketAddCoins"))["User"]["GoldAmount"]);
        Assert.Equal(100000, await a.Gold());
        Assert.Equal(50000, (int)(await a.Ask("PacketSetUserDefault"))["User"]["GoldAmount"]);
    }

    [Fact]
    public async Task JoinRoomByCoinPrice()
    {
        using var a = await TestClient.SignedIn();
        using var b = await TestClient.SignedIn();
        using var poor = await TestClient.SignedIn();

        await a.Send("PacketReqJoinRoom", new { CoinPriceType = "n1000" });
        // The first joiner of a new room is its host. These three reads expect the room info, then
        // the user info, then the join answer, in that order.
        var room = (int)(await a.WaitRoom(e => (int)e["HostId"] == a.Id))["Room"]["Id"];
        Assert.Equal(a.Name, (string)(await a.Wait("PacketUserInfo"))["User"]["Name"]);
        Assert.Equal(room, (int)(await a.Wait("PacketJoinRoom"))["RoomId"]);
        Assert.Equal(room, await b.Join("n1000"));
        // A client that is already in a room is refused.
        Assert.Equal(-1, await a.Join("n1000"));

        // Leaves 3000 gold, which is refused for an n1000 room; PacketNeedMoreCoin is sent after
        // the -1 answer.
        new SqlManager().AddCoins(poor.Id, -47000);
        Assert.Equal(-1, await poor.Join("n1000"));
        await poor.Wait("PacketNeedMoreCoin");
    }

    [Fact]
    public async Task InTheRoom()
    {
        using var a = await TestClient.SignedIn();
        using var b = await TestClient.SignedIn();
        var room = await a.Join("n1000");
        await b.Join("n1000");

        await b.Send("PacketReqRoomInfo");
        var info = await b.Wait("PacketRoomInfo");
        Assert.Equal(room, (int)info["Room"]["Id"]);
        Assert.Equal(a.Id, (int)info["Room"]["HostId"]);
        // A joiner also gets the battle state, which is not yet running.
        Assert.False((bool)(await b.Wait("PacketBattleState"))["IsRunning"]);

        await b.Send("PacketReqReady");
        // The second joiner sits in seat 2. A second ready request clears the flag again.
        await a.WaitRoom(e => e["ReadyList"].Values<bool>().SequenceEqual(new[] { false, false, true, false }));
        await b.Send("PacketReqReady");
        await a.WaitRoom(e => !e["ReadyList"].Values<bool>().Contains(true));

        await a.Send("PacketEmoji", new { a.Id, EmojiIndex = 3 });
        Assert.Equal(3, (int)(await b.Wait("PacketEmoji"))["EmojiIndex"]);

        await a.Send("PacketReqExitRoom");
        // When the host leaves, the remaining player becomes host.
        await b.WaitRoom(e => (int)e["HostId"] == b.Id && !e["UserIds"].Values<int>().Contains(a.Id));
        await b.Send("PacketReqExitRoom");
        // The Gold round trip returns only after the server has handled the exit sent before it,
        // since one client's packets are raised in arrival order.
        await b.Gold();
        Assert.DoesNotContain(TestClient.Server.RoomList, e => e.Id == room);
        // The empty room was removed, so the next join opens a new one.
        Assert.NotEqual(room, await a.Join("n1000"));
    }

    [Fact]
    public async Task KickNeedCoinClient()
    {
        using var a = await TestClient.SignedIn();
        using var b = await TestClient.SignedIn();
        await a.Join("n10000");
        await b.Join("n10000");
        await a.WaitRoom(e => e["UserIds"].Values<int>().Contains(b.Id));

        // Leaves b 30000 gold in an n10000 room before the kick is run on the room.
        new SqlManager().AddCoins(b.Id, -20000);
        TestClient.Server.ClientList.Find(e => e.User?.Id == a.Id).Room.KickNeedCoinClient();
        await b.Wait("PacketRoomKick");
        await a.WaitRoom(e => !e["UserIds"].Values<int>().Contains(b.Id));
        // A kicked client can still join a cheaper room.
        Assert.NotEqual(-1, await b.Join("n1000"));
    }

    [Fact]
    public async Task ErrorReport()
    {
        using var a = await TestClient.Connect();
        var text = "report " + a.Name;
        var reply = await a.Ask("PacketErrorReport", new { Msg = text });
        Assert.Equal("PacketErrorReport", (string)reply["Type"]);
        Assert.Equal("success", (string)reply["Msg"]);

        // The report is sent as mail into a Maildir two levels above the test sources; exactly one
        // message holds this test's text.
        var mail = Directory.GetFiles(Path.Combine(Here(), "../../.mail/Maildir/new")).Select(File.ReadAllText).Single(e => e.Contains(text));
        Assert.Contains("From: reporter@mail.example", mail);
        Assert.Contains("To: developer@mail.example", mail);
    }

    /// <summary>
    /// CallerFilePath is filled in at compile time, so this is the directory of this source file.
    /// </summary>
    static string Here([CallerFilePath] string path = "") => Path.GetDirectoryName(path);
}
