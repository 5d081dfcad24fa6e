/*
 * Starts the server program once per process and connects to it as a WebSocket client. Each
 * instance is one connection that sends JSON packets with a rising Index and reads replies until
 * one matches. Ask pairs a request with its reply through that index; Wait drops every packet it
 * passes over. Tests run one at a time because they share this server and its port.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// A WebSocket client of the server that the host example runs in this process.
public sealed class TestClient : IDisposable
{
    readonly ClientWebSocket socket = new ClientWebSocket();
    /// <summary>
    /// Raised on every send; Ask uses it to find the reply that carries the same Index back.
    /// </summary>
    int lastIndex;

    /// <summary>
    /// A new name per client keeps accounts apart across tests and runs.
    /// </summary>
    public string Name { get; } = "u" + Guid.NewGuid().ToString("N").Substring(0, 12);
    public int Id { get; private set; }

    /// <summary>
    /// The server sits on the root object of the first loaded scene.
    /// </summary>
    public static Server Server => SceneManager.GetActiveScene().GetRootGameObjects()[0].GetComponent<Server>();

    static TestClient()
    {
        // Deleted before the server starts, so battles begin with the default physics.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json"));
        // The server's entry point runs the frame loop and never returns, so it gets its own
        // background thread.
        new Thread(() => typeof(Server).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] })) { IsBackground = true }.Start();
    }

    public static async Task<TestClient> Connect()
    {
        // Retries every 100 ms while the server starts; after 100 retries the failure is thrown.
        for (int i = 0; ; i++)
        {
            var client = new TestClient();
            try
            {
                await client.socket.ConnectAsync(new Uri("ws://localhost:7777/"), CancellationToken.None);
                // WebSocketSharp-netstandard drops a connection whose first message comes while it still opens it.
                await Task.Delay(100);
                return client;
            }
            catch (WebSocketException) when (i < 100)
            {
                await Task.Delay(100);
            }
        }
    }

    public static async Task<TestClient> SignedIn(bool isAdmin = false)
    {
        var client = await Connect();
        // The sign-up answer is awaited but not checked.
        await client.Ask("PacketSignUp", new { client.Name, Nickname = client.Name, Password = "pw" });
        // The admin flag is set in the database before sign-in, so the user returned by sign-in
        // already has it.
        if (isAdmin)
        {
            using var mysql = new MySqlConnection("Server=localhost;Database=pcg;Uid=pcg;Pwd=<DB_PASSWORD>");
            mysql.Open();
            new MySqlCommand($"UPDATE user SET is_admin = 1 WHERE name = '{client.Name}'", mysql).ExecuteNonQuery();
        }
        client.Id = (int)(await client.Ask("PacketSignIn", new { client.Name, Password = "pw" }))["User"]["Id"];
        return client;
    }

    public Task Send(string type, object fields = null)
    {
        var packet = fields == null ? new JObject() : JObject.FromObject(fields);
        // Type and Index overwrite any fields of the same name.
        packet["Type"] = type;
        packet["Index"] = ++lastIndex;
        return socket.SendAsync(Encoding.UTF8.GetBytes(packet.ToString()), WebSocketMessageType.Text, true, CancellationToken.None);
    }

    // Sends a request and reads on to the packet that answers it.
    public async Task<JObject> Ask(string type, object fields = null)
    {
        await Send(type, fields);
        // Read right after the send, so it is this request's index as long as no other send comes
        // in between.
        var index = lastIndex;
        return await Wait(e => (int)e["Index"] == index);
    }

    public async Task<int> Join(string roomType) => (int)(await Ask("PacketReqJoinRoom", new { CoinPriceType = roomType }))["RoomId"];

    public async Task<int> Gold() => (int)(await Ask("PacketReqUserInfo", new { IsMyinfo = true }))["User"]["GoldAmount"];

    public Task<JObject> Wait(string type) => Wait(e => (string)e["Type"] == type);

    public Task<JObject> WaitRoom(Func<JToken, bool> match) => Wait(e => (string)e["Type"] == "PacketRoomInfo" && match(e["Room"]));

    public Task<JObject> WaitBattle(Func<JToken, bool> match) => Wait(e => (string)e["Type"] == "PacketBattleState" && match(e));

    // Reads on, passing over the packets that don't match.
    public async Task<JObject> Wait(Func<JObject, bool> match)
    {
        // Each call gets ten seconds in total, however many packets it passes over.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var buffer = new byte[4096];
        while (true)
        {
            var text = new StringBuilder();
            WebSocketReceiveResult result;
            // A message can arrive in several parts; they are joined until EndOfMessage.
            do
            {
                result = await socket.ReceiveAsync(buffer, timeout.Token);
                text.Append(Encoding.UTF8.GetString(buffer, 0, result.Count));
            }
            while (!result.EndOfMessage);

            var packet = JObject.Parse(text.ToString());
            if (match(packet))
            {
                return packet;
            }
        }
    }

    // Closes, and gives the server a moment to take the client out of its room.
    public void Dispose()
    {
        // Only an open socket is closed; a socket that is already closed is left alone.
        if (socket.State == WebSocketState.Open)
        {
            socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).Wait();
        }
        // Lets the server handle the close before the next step of the test.
        Thread.Sleep(200);
    }
}
