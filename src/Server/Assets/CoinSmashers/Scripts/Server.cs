/*
 * Runs the server side of the network: it keeps one Client per open session, answers account, coin
 * and matchmaking requests against the database, and creates room scenes on demand. Start wires
 * the NetworkManager's open, packet and close events and opens the database through SqlManager.
 * Each request handler replies to the sending session with a packet tagged with the request's
 * index. Any exception in a handler becomes a PacketError carrying its message under that same
 * index. Room-specific packets are left to the Room instances, which subscribe to the same packet
 * event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using PcgPacket;
using System;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Net;

public class Server : MonoBehaviour
{
    /// <summary>
    /// Holds one entry per open session, added in OnOpen and removed in OnClose; handlers find the
    /// sender here by session id.
    /// </summary>
    List<Client> clientList = new List<Client>();
    List<Room> roomList = new List<Room>();
    /// <summary>
    /// Next room id to hand out; each new room takes the current value, so ids run 0, 1, 2 and so
    /// on.
    /// </summary>
    int nextRoomId;

    private NetworkManager network;
    private SqlManager sqlManager;

    /// <summary>
    /// Name of the scene loaded for every new room.
    /// </summary>
    [SerializeField] string battleScene;

    public SqlManager SqlManager => sqlManager;
    public NetworkManager Network => network;
    public List<Client> ClientList => clientList;
    public List<Room> RoomList => roomList;

    /// <summary>
    /// Creating SqlManager opens the database connection, so if that throws, the event wiring below
    /// never runs.
    /// </summary>
    private void Start()
    {
        sqlManager = new SqlManager();
        
        network = GetComponent<NetworkManager>();
        network.onOpen.AddListener(OnOpen);
        network.onPacketArrive.AddListener(OnPacketArrive);
        network.onClose.AddListener(OnClose);
    }

    [ContextMenu("CreateNewRoom")]
    public async Task<Room> CreatNewRoom(PcgRoomType coinPrice)
    {
        LoadSceneParameters loadSceneParameters = new LoadSceneParameters();
        loadSceneParameters.loadSceneMode = LoadSceneMode.Additive;
        loadSceneParameters.localPhysicsMode = LocalPhysicsMode.Physics3D;
        var s = SceneManager.LoadScene(battleScene, loadSceneParameters);

        // The loaded scene is not ready at once, so this polls about every millisecond until it
        // reports loaded before touching its objects.
        while (s.isLoaded == false)
        {
            await Task.Delay(1);
        }

        // The Room component must sit on the scene's first root object.
        var room = s.GetRootGameObjects()[0].GetComponent<Room>();

        // Initializing before adding to roomList means matchmaking never sees a room without its
        // id or battle.
        room.RoomInitialize(this, nextRoomId++, coinPrice);
        roomList.Add(room);

        return room;
    }

    private void Update()
    {

    }

    /// <summary>
    /// Declared async void so the join case can await room creation. Exceptions inside each case
    /// are caught there and sent back as PacketError.
    /// </summary>
    public async void OnPacketArrive(string id, WebSocketPacket packet)
    {
        switch (packet)
        {
            case PacketDuplicationCheck Check:
                {
                    try
                    {
                        // The answer is true when the value already exists in the given table and
                        // column.
                        var p = new PacketDuplicationServer(sqlManager.IsDuplicatied(Check.Table, Check.Column, Check.Check));
                        p.AnswerTo(Check.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(Check.Index);
                        network.SendPacket(p, id);
                    }

                    break;
                }
            case PacketSignUp signUp:
                {
                    try
                    {
                        // The reply carries whether the insert added a row.
                        var p = new PacketSignUpServer(sqlManager.SignUp(signUp.Name, signUp.Nickname, signUp.Password));
                        p.AnswerTo(signUp.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(signUp.Index);
                        network.SendPacket(p, id);
                    }
                    break;
                }

            case PacketSignIn signIn:
                {
                    try
                    {
                        PcgUser user = sqlManager.SignIn(signIn.Name, signIn.Password);
                        var p = new PacketUserInfo(user);
                        // The session's Client is logged in with the user read from the database
                        // before the reply is sent.
                        clientList.Find(e => e.SessionId == id).LogIn(user);
                        p.AnswerTo(signIn.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(signIn.Index);
                        network.SendPacket(p, id);
                    }
                    break;
                }

            case PacketReqUserInfo reqUserInfo:
                {
                    try
                    {
                        PcgUser user;
                        // Asking for one's own info also refreshes the stored Client; asking by id
                        // reads any user without touching session state.
                        if (reqUserInfo.IsMyinfo)
                        {
                            Client client = clientList.Find(e => e.SessionId == id);
                            user = sqlManager.GetUserInfo(client.User.Id);
                            client.RenewUserInfo(user);
                        }
                        else
                        {
                            user = sqlManager.GetUserInfo(reqUserInfo.Id);
                        }

                        var p = new PacketUserInfo(user);
                        p.AnswerTo(reqUserInfo.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(reqUserInfo.Index);
                        network.SendPacket(p, id);
                    }
                    break;
                }

            case PacketAddCoins addCoin:
                {
                    try
                    {
                        var client = clientList.Find(e => e.SessionId == id);
                        // Grants a fixed 50000 coins through the database and refreshes the
                        // session's cached user from the result.
                        var user = sqlManager.AddCoins(client.User.Id, 50000);
                        client.RenewUserInfo(user);
                        var p = new PacketUserInfo(user);
                        p.AnswerTo(addCoin.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(addCoin.Index);
                        network.SendPacket(p, id);
                    }
                    break;
                }

            case PacketReqJoinRoom reqJoin:
                {
                    try
                    {
                        // The user is re-read from the database first so the gold check uses the
                        // current balance.
                        var user = clientList.Find(e => e.SessionId == id);
                        var accessUser = sqlManager.GetUserInfo(user.User.Id);
                        user.RenewUserInfo(accessUser);

                        // Uses the same threshold Room applies, four times the room's coin price.
                        // A room id of -1 tells the client the join was refused, and a separate
                        // packet says coins are short.
                        if (PcgConverter.RoomType2CoinPrice(reqJoin.CoinPriceType) * 4 > user.User.GoldAmount)
                        {
                            var p = new PacketJoinRoom(-1);
                            p.AnswerTo(reqJoin.Index);
                            network.SendPacket(p, id);

                            var m = new PacketNeedMoreCoin();
                            Network.SendPacket(m, user.SessionId);
                            return;
                        }

                        // A client already in a room is refused without a coin message.
                        if (user.Room != null)
                        {
                            var p = new PacketJoinRoom(-1);
                            p.AnswerTo(reqJoin.Index);
                            network.SendPacket(p, id);
                            return;
                        }

                        // Existing rooms of the requested type are tried in list order, and the
                        // first that accepts the client wins.
                        foreach (var room in roomList.FindAll(e => e.RoomType == reqJoin.CoinPriceType))
                        {
                            if (room.IsCanJoin() && room.JoinClient(user))
                            {
                                var p = new PacketJoinRoom(room.Id);
                                p.AnswerTo(reqJoin.Index);
                                network.SendPacket(p, id);
                                return;
                            }
                        } 

                        // A new room is created only when no existing room takes the client; the
                        // client is then seated in it.
                        var newRoom = await CreatNewRoom(reqJoin.CoinPriceType);

                        if (newRoom.JoinClient(user))
                        {
                            var p = new PacketJoinRoom(newRoom.Id);
                            p.AnswerTo(reqJoin.Index);
                            network.SendPacket(p, id);
                        }
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(reqJoin.Index);
                        network.SendPacket(p, id);
                    }

                    break;
                }

            case PacketSetUserDefault Default:
                {
                    try
                    {
                        var client = clientList.Find(e => e.SessionId == id);
                        // Resets the user through the database with 50000 as the amount and sends
                        // back the updated user.
                        var user = sqlManager.SetUserInfoDefault(client.User.Id, 50000);
                        client.RenewUserInfo(user);
                        var p = new PacketUserInfo(user);
                        p.AnswerTo(Default.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(Default.Index);
                        network.SendPacket(p, id);
                    }
                    break;
                }

            case PacketErrorReport report:
                {
                    // Emails the report's message over SMTP with SSL. Host and port come from
                    // environment variables, each with a fallback when unset, the port defaulting
                    // to 587. The client gets "success" only after Send returns, because Send runs
                    // synchronously and throws on failure.
                    try
                    {
                        var NetworkCredential = new NetworkCredential("reporter@mail.example", "<SMTP_PASSWORD>");

                        var mail = new MailMessage()
                        {
                            From = new MailAddress("reporter@mail.example"),
                            Subject = "Error Report",
                            Body = report.Msg,
                        };
                        mail.To.Add(new MailAddress("developer@mail.example"));
                    
                        var smtp = new SmtpClient
                        {
                            Port = int.Parse(Environment.GetEnvironmentVariable("PCG_SMTP_PORT") ?? "587"),
                            DeliveryMethod = SmtpDeliveryMethod.Network,
                            UseDefaultCredentials = false,
                            Host = Environment.GetEnvironmentVariable("PCG_SMTP_HOST") ?? "smtp.gmail.com",
                            EnableSsl = true,
                            Credentials = NetworkCredential,
                        };

                        smtp.Send(mail);

                        var p = new PacketErrorReport("success");
                        p.AnswerTo(report.Index);
                        network.SendPacket(p, id);
                    }
                    catch (Exception e)
                    {
                        var p = new PacketError(e.Message);
                        p.AnswerTo(report.Index);
                        network.SendPacket(p, id);
                    }

                    break;
                }
        }
    }

    /// <summary>
    /// Every new session gets a Client, so later handlers can find it by session id.
    /// </summary>
    public void OnOpen(string id, object data)
    {
        var client = new Client(id);
        clientList.Add(client);
    }

    /// <summary>
    /// Removes every Client with this session id, letting each run its disconnect handling first.
    /// </summary>
    public void OnClose(string id, object data)
    {
        var clientToRemove = clientList.FindAll(e => e.SessionId == id);

        foreach (var client in clientToRemove)
        {
            client.OnDisconnect();
            clientList.Remove(client);
        }
    }
}
