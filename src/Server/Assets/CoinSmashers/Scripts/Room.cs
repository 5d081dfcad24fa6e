/*
 * Manages one four-seat game room inside its own loaded scene. It seats and removes clients,
 * tracks ready flags and a host seat, and hands the seated users to the child Battle component
 * when the host starts. RoomInitialize must run first, because it sets the server and battle
 * references and subscribes OnPacketArrive to the shared network event. As a result every room
 * sees every packet and keeps only those from its own seated sessions. Each change to seats,
 * readiness or play state ends in OnRoomInfoChange, which broadcasts room, battle and user state
 * to everyone seated. When the last client leaves, DeleteRoom sets a flag that blocks further
 * joins and broadcasts, unhooks the room and unloads its scene.
 */
using PcgPacket;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

[System.Serializable]
public class Room : MonoBehaviour
{
    /// <summary>
    /// Seat count used by the slot array, the join loops and the broadcasts; StartGame passes this
    /// many entries to the battle.
    /// </summary>
    const int MaxPlayer = 4;

    private Server server;
    /// <summary>
    /// Stays -1 until RoomInitialize assigns the id the server chose.
    /// </summary>
    private int roomID = -1;
    /// <summary>
    /// Set by DeleteRoom; once true, IsCanJoin and JoinClient refuse and OnRoomInfoChange sends
    /// nothing.
    /// </summary>
    private bool isOnDeleteSequence;

    private RoomSlot[] slotList = new RoomSlot[MaxPlayer];
    /// <summary>
    /// Seat order for new joiners: seats 0, 2, 1 and 3 are tried in that order, so in an empty room
    /// the second joiner lands in seat 2, not seat 1.
    /// </summary>
    private List<int> swapOrder = new List<int> { 0, 2, 1, 3 };

    /// <summary>
    /// Index into slotList of the host seat; Host reads through it and is null while that seat has
    /// no client.
    /// </summary>
    private int hostSlot;
    private Battle battle;

    public int Id => roomID;
    public Client Host => slotList[hostSlot].client;
    public Server Server => server;
    public PcgRoomType RoomType => battle.RoomType;

    /// <summary>
    /// Counts seats whose UserInSlot is set, the same occupancy test IsCanJoin uses, rather than
    /// seats with a connected client.
    /// </summary>
    public int CountUser
    {
        get
        {
            int _Count = 0;

            for (int i = 0; i < slotList.Length; i++)
            {
                if (slotList[i].UserInSlot != null)
                {
                    _Count++;
                        
                }
            }

            return _Count;
        }
    }

    /// <summary>
    /// True when every seated non-host client is ready; the host's own flag is ignored, so a room
    /// holding only the host counts as ready.
    /// </summary>
    public bool IsReadyToStart
    {
        get
        {
            for (int i = 0; i < slotList.Length; i++)
            {
                if (slotList[i].client != null && !slotList[i].isReady && slotList[i].client != Host)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// The coin price type is stored on the battle, and RoomType reads it back from there.
    /// Subscribing here is what lets OnPacketArrive receive packets from every session.
    /// </summary>
    public void RoomInitialize(Server manager, int id, PcgRoomType coinPrice)
    {
        this.server = manager;
        this.roomID = id;
        battle = gameObject.GetComponentInChildren<Battle>();
        battle.RoomType = coinPrice;
        this.server.Network.onPacketArrive.AddListener(OnPacketArrive);
    }

    /// <summary>
    /// A client short of coins (after a database refresh) is told so, and nothing else changes, not
    /// even a room broadcast. The host starts the game only if IsReadyToStart holds; otherwise a
    /// host press just rebroadcasts. Any other client toggles its ready flag, so pressing twice
    /// returns it to not ready.
    /// </summary>
    private void Ready(Client client)
    {
        if (GetNeedCoinClientList().Contains(client))
        {
            PacketNeedMoreCoin m = new PacketNeedMoreCoin();
            server.Network.SendPacket(m, client.SessionId);
            return;
        }
        if (Host == client && IsReadyToStart)
        {
            StartGame();
        }
        else if (Host != client)
        {
            for (int i = 0; i < MaxPlayer; i++)
            {
                if (slotList[i].client == client)
                {
                    slotList[i].isReady = !slotList[i].isReady;
                }
            }
        }
        
        OnRoomInfoChange();
    }

    /// <summary>
    /// Snapshots each seat's user into onPlayClient (null for empty seats) and clears every ready
    /// flag, so the next round needs fresh ready presses.
    /// </summary>
    private void StartGame()
    {
        for (int i = 0; i < MaxPlayer; i++)
        {
            slotList[i].onPlayClient = slotList[i].client?.User;
            slotList[i].isReady = false;
        }

        // The array is MaxPlayer long with nulls for empty seats, which keeps seat positions
        // intact for the battle.
        battle.StartBattle(slotList.Select(e => e.onPlayClient).ToArray());

        OnRoomInfoChange();
    }

    /// <summary>
    /// Clears the playing snapshot, then warns seated clients who can no longer afford a round, and
    /// only then broadcasts the new state.
    /// </summary>
    public void EndGame()
    {
        for (int i = 0; i < MaxPlayer; i++)
        {
            slotList[i].onPlayClient = null;
        }
        SendMsgToNeedCoinClient();
        OnRoomInfoChange();
    }

    public void SendMsgToNeedCoinClient()
    {
        var clientList = GetNeedCoinClientList();

        var m = new PacketNeedMoreCoin();

        foreach (var client in clientList)
        {
            server.Network.SendPacket(m, client.SessionId);
        }
    }

    /// <summary>
    /// Refreshes each seated client's user from the database, then lists those with less gold than
    /// four times the room's coin price. For example, a price of 100 requires 400 gold, so a client
    /// holding 399 is listed. Ready, EndGame and KickNeedCoinClient all rely on this refresh.
    /// </summary>
    public List<Client> GetNeedCoinClientList()
    {
        var clientList = new List<Client>();
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].client != null)
            {
                var user = server.SqlManager.GetUserInfo(slotList[i].client.User.Id);
                slotList[i].client.RenewUserInfo(user);

                if (slotList[i].client.User.GoldAmount < PcgConverter.RoomType2CoinPrice(RoomType) * 4)
                {
                    clientList.Add(slotList[i].client);
                }
            }
        }

        return clientList;
    }

    /// <summary>
    /// Each short-of-coin client gets the kick packet before ExitClient runs, since the exit may
    /// also delete the room.
    /// </summary>
    public void KickNeedCoinClient()
    {
        var clientList = GetNeedCoinClientList();

        var kick = new PacketRoomKick();

        foreach (var client in clientList)
        {
            server.Network.SendPacket(kick, client.SessionId);
            ExitClient(client);
        }
    }

    /// <summary>
    /// A room is open when it is not being deleted and at least one seat has no UserInSlot.
    /// </summary>
    public bool IsCanJoin()
    {
        if (isOnDeleteSequence)
        {
            return false;
        }
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].UserInSlot == null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Works in two passes. First, a seat still reporting this user's id is reused, so a returning
    /// user gets the same seat. Only then is a free seat taken, in swapOrder order. Returns false
    /// when the room is being deleted or full.
    /// </summary>
    public bool JoinClient(Client client)
    {
        if (isOnDeleteSequence)
        {
            return false;
        }
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].UserInSlot?.Id == client.User.Id)
            {
                slotList[i].client = client;
                OnClientJoin(client, i);
                return true;
            }
        }

        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[swapOrder[i]].UserInSlot == null)
            {
                slotList[swapOrder[i]].client = client;
                OnClientJoin(client, i);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Clears the client's seat and ready flag; OnClientExit then handles host hand-over and room
    /// deletion.
    /// </summary>
    public void ExitClient(Client client)
    {
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].client == client)
            {
                slotList[i].client = null;
                slotList[i].isReady = false;
                OnClientExit(client);
            }
        }

    }

    /// <summary>
    /// Links the client to this room and makes it host only when the host seat is empty, so an
    /// existing host keeps the role.
    /// </summary>
    private void OnClientJoin(Client client, int slotIndex)
    {
        client.JoinRoom(this);

        if (Host == null)
        {
            hostSlot = slotIndex;
        }

        OnRoomInfoChange();
    }

    /// <summary>
    /// When the host has left, the role moves to the last occupied seat by index, because the loop
    /// keeps overwriting hostSlot; with seats 1 and 3 occupied, seat 3 becomes host. With no one
    /// left the room is deleted. The following OnRoomInfoChange then sends nothing because the
    /// delete flag is set, which also keeps it from reading the missing host.
    /// </summary>
    private void OnClientExit(Client client)
    {
        client.ExitRoom();
        if (Host == null)
        {
            for (int i = 0; i < MaxPlayer; i++)
            {
                if (slotList[i].client != null)
                {
                    hostSlot = i;
                }
            }

            if (Host == null)
            {
                DeleteRoom();
            }
        }
        
        OnRoomInfoChange();
    }

    /// <summary>
    /// Broadcasts, in this order: the room layout (per seat a user id or -1, a playing user id or
    /// -1, and a ready flag, plus the host id), the battle state, each seated user's database info,
    /// and, for the n10000 room type, the current physics settings. The delete-flag guard matters
    /// because the layout dereferences Host.
    /// </summary>
    private void OnRoomInfoChange()
    {
        if (!isOnDeleteSequence)
        {
            var packet = new PacketRoomInfo(new PcgRoom(Id, slotList.Select(e => e.client?.User?.Id ?? -1).ToList(), slotList.Select(e => e.onPlayClient?.Id ?? -1).ToList(), slotList.Select(e => e.isReady).ToList(), Host.User.Id));
            BroadCastToAll(packet);
            BroadCastToAll(battle.MakeBattleStatePacket());

            BroadCastUserInfo();

            if (RoomType == PcgRoomType.n10000)
            {
                PacketPhysics p = new PacketPhysics(battle.GamePhysics);
                BroadCastToAll(p);
            }
        }
    }

    /// <summary>
    /// Reads each seated user fresh from the database and sends that info to every seat, so with
    /// three seated users each client receives three packets.
    /// </summary>
    public void BroadCastUserInfo()
    {
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].UserInSlot != null)
            {
                var userinfo = server.SqlManager.GetUserInfo(slotList[i].UserInSlot.Id);
                var packetinfo = new PacketUserInfo(userinfo);
                BroadCastToAll(packetinfo);
            }
        }
    }

    /// <summary>
    /// Packets from sessions not seated in this room are dropped by the null-client check.
    /// </summary>
    private void OnPacketArrive(string id, WebSocketPacket packet)
    {
        var slot = slotList.FirstOrDefault(e => e.client?.SessionId == id);

        if (slot.client == null)
        {
            return;
        }

        switch (packet)
        {
            case PacketClientInput input:
                {
                    // Input is attributed to the sender's seat user, not to anything carried in
                    // the packet.
                    battle.OnClientInput(input.Pos, slot.UserInSlot);
                    break;
                }

            case PacketReqRoomInfo r:
                {
                    // Answers only the requesting session, with the same layout OnRoomInfoChange
                    // builds, followed by the battle state.
                    var packet2 = new PacketRoomInfo(new PcgRoom(Id, slotList.Select(e => e.client?.User?.Id ?? -1).ToList(), slotList.Select(e => e.onPlayClient?.Id ?? -1).ToList(), slotList.Select(e => e.isReady).ToList(), Host.User.Id));
                    server.Network.SendPacket(packet2, id);

                    server.Network.SendPacket(battle.MakeBattleStatePacket(), id);
                    break;
                }

            case PacketReqReady r:
                {
                    Ready(slot.client);
                    break;
                }

            case PacketReqExitRoom r:
                {
                    ExitClient(slot.client);
                    break;
                }

            case PacketEmoji e:
                {
                    // Rebuilt from the incoming id and emoji index and sent to every seat, the
                    // sender included.
                    var emoji = new PacketEmoji(e.Id, e.EmojiIndex);
                    BroadCastToAll(emoji);
                    break;
                }

            case PacketPhysics p:
                {
                    // Physics changes and saves are accepted only from admin users; other senders
                    // are ignored silently.
                    if (slot.client.User.IsAdmin)
                    {
                        battle.SetGamePhysics(p.Physics);
                    }
                    break;
                }

            case PacketSavePhysics p:
                {
                    if (slot.client.User.IsAdmin)
                    {
                        battle.SetPcgPhysicsToPlayPref();
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// The flag is set first so any later call in this room skips broadcasting. Removing the room
    /// from the server's list stops matchmaking from offering it while the scene unloads.
    /// </summary>
    private void DeleteRoom()
    {
        isOnDeleteSequence = true;
        server.Network.onPacketArrive.RemoveListener(OnPacketArrive);
        server.RoomList.Remove(this);
        SceneManager.UnloadSceneAsync(gameObject.scene);
    }

    public void SendPacketToUser(WebSocketPacket packet, PcgUser user)
    {
        // Throws if no seat holds this user, since First does; if the matching seat has no client,
        // a null session id is passed on.
        RoomSlot slot = slotList.First(e => e.UserInSlot?.Id == user.Id);
        server.Network.SendPacket(packet, slot.client?.SessionId);
    }

    public void BroadCastToAll(WebSocketPacket packet)
    {
        for (int i = 0; i < MaxPlayer; i++)
        {
            if (slotList[i].client != null)
            {
                server.Network.SendPacket(packet, slotList[i].client.SessionId);
            }
        }
    }
}
