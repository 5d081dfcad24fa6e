/*
 * Plays one coin-flicking match of up to four seats on a round board, kept in memory. StartBattle
 * seats the players and gives the first turn. Each OnClientInput from the player on turn moves
 * that coin, pushes coins it lands near, drops coins past the edge, passes the turn and broadcasts
 * the state. Below two coins left, EndBattle moves the room price from the losers to the winner
 * and ends the room's game.
 */
using System;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using PcgPacket;
using UnityEngine;

public class Battle : MonoBehaviour
{
    const int SeatCount = 4;
    const float BoardRadius = 8f;
    const float CoinWidth = 1f;
    const float DefaultPower = 1f;
    const float DefaultBounciness = 0.5f;
    const string PhysicsKey = "PcgPhysics";

    // Seat i is at 90 x i degrees around the board's centre: seats 0 and 2 face each other.
    static readonly Vector2[] SeatSpots = { new Vector2(4, 0), new Vector2(0, 4), new Vector2(-4, 0), new Vector2(0, -4) };

    private Room room;
    private PcgUser[] players;
    private Vector2[] coins = new Vector2[SeatCount];
    private bool[] onBoard = new bool[SeatCount];
    private int turn;
    private bool isRunning;

    public PcgRoomType RoomType { get; set; }
    public PcgPhysics GamePhysics { get; private set; }

    private void Awake()
    {
        room = GetComponentInParent<Room>();
        var defaultPhysics = new PcgPhysics { Power = DefaultPower, Bounciness = DefaultBounciness };
        // Reads the saved physics, else the defaults as JSON, so only a battle that awakes after a
        // save sees the saved values.
        GamePhysics = JsonConvert.DeserializeObject<PcgPhysics>(PlayerPrefs.GetString(PhysicsKey, JsonConvert.SerializeObject(defaultPhysics)));
    }

    public void SetGamePhysics(PcgPhysics physics)
    {
        // Changes the physics in memory only; SetPcgPhysicsToPlayPref must run for later battles
        // to get it.
        GamePhysics = physics;
    }

    public void SetPcgPhysicsToPlayPref()
    {
        PlayerPrefs.SetString(PhysicsKey, JsonConvert.SerializeObject(GamePhysics));
        PlayerPrefs.Save();
    }

    public void StartBattle(PcgUser[] players)
    {
        this.players = players;
        for (int i = 0; i < SeatCount; i++)
        {
            coins[i] = SeatSpots[i];
            // players needs at least SeatCount entries; an empty seat is null and starts off the
            // board.
            onBoard[i] = players[i] != null;
        }
        // The first seated seat, or -1 when every seat is empty.
        turn = Array.IndexOf(onBoard, true);
        isRunning = true;

        if (onBoard.Count(e => e) < 2)
        {
            EndBattle();
        }
    }

    public void OnClientInput(Vector2 pos, PcgUser user)
    {
        if (!isRunning || user.Id != players[turn].Id)
        {
            return;
        }

        var move = pos * GamePhysics.Power;
        coins[turn] += move;
        for (int i = 0; i < SeatCount; i++)
        {
            // Only coins within one coin width of the mover's new spot are pushed, by Bounciness
            // times the move: at 0.5, a -7.5 flick pushes by -3.75.
            if (i != turn && onBoard[i] && Vector2.Distance(coins[i], coins[turn]) < CoinWidth)
            {
                coins[i] += move * GamePhysics.Bounciness;
            }
            // A coin is out once it lies farther than BoardRadius from the centre, and it stays
            // out; the mover's own coin is checked too.
            onBoard[i] = onBoard[i] && coins[i].Length() <= BoardRadius;
        }

        if (onBoard.Count(e => e) < 2)
        {
            EndBattle();
            return;
        }

        do
        {
            // This loop ends, because at least two coins are still on the board.
            turn = (turn + 1) % SeatCount;
        }
        while (!onBoard[turn]);

        room.BroadCastToAll(MakeBattleStatePacket());
    }

    // Each player whose coin is out pays the room's price to the one left.
    private void EndBattle()
    {
        // The price is parsed from the room type's name: n100 gives 100, so with two players the
        // loser goes from 50000 to 49900 and the winner to 50100.
        var price = PcgConverter.RoomType2CoinPrice(RoomType);
        var winner = Array.IndexOf(onBoard, true);
        for (int i = 0; i < SeatCount; i++)
        {
            if (winner >= 0 && players[i] != null && !onBoard[i])
            {
                room.Server.SqlManager.AddCoins(players[i].Id, -price);
                room.Server.SqlManager.AddCoins(players[winner].Id, price);
            }
        }

        isRunning = false;
        room.EndGame();
    }

    public PacketBattleState MakeBattleStatePacket()
    {
        // The packet holds these arrays themselves, not copies.
        return new PacketBattleState(isRunning, turn, coins, onBoard);
    }
}
