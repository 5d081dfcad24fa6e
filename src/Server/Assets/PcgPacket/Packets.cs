/*
 * Declares the message classes; each one is sent with its class name as "Type" and its Index.
 * Classes with settable properties are filled from client JSON. Classes that take their values in
 * a constructor expose getters only; Newtonsoft fills these by matching constructor parameter
 * names when one arrives, as PacketEmoji and PacketPhysics do from clients. The empty classes
 * carry nothing but their type and index. Vector2 comes from System.Numerics, so positions travel
 * as X and Y.
 */
using System.Numerics;

namespace PcgPacket
{
    public class PacketError : WebSocketPacket
    {
        public string Msg { get; }

        public PacketError(string msg)
        {
            Msg = msg;
        }
    }

    public class PacketErrorReport : WebSocketPacket
    {
        public string Msg { get; }

        public PacketErrorReport(string msg)
        {
            Msg = msg;
        }
    }

    /// <summary>
    /// Table and Column choose which stored field is checked; Check is the value looked for.
    /// </summary>
    public class PacketDuplicationCheck : WebSocketPacket
    {
        public PcgTable Table { get; set; }
        public PcgUserTableColumn Column { get; set; }
        public string Check { get; set; }
    }

    public class PacketDuplicationServer : WebSocketPacket
    {
        public bool IsDuplicated { get; }

        public PacketDuplicationServer(bool isDuplicated)
        {
            IsDuplicated = isDuplicated;
        }
    }

    public class PacketSignUp : WebSocketPacket
    {
        public string Name { get; set; }
        public string Nickname { get; set; }
        public string Password { get; set; }
    }

    public class PacketSignUpServer : WebSocketPacket
    {
        public bool IsSuccess { get; }

        public PacketSignUpServer(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }
    }

    public class PacketSignIn : WebSocketPacket
    {
        public string Name { get; set; }
        public string Password { get; set; }
    }

    public class PacketReqUserInfo : WebSocketPacket
    {
        /// <summary>
        /// The tests send Id only when IsMyinfo is false.
        /// </summary>
        public bool IsMyinfo { get; set; }
        public int Id { get; set; }
    }

    public class PacketUserInfo : WebSocketPacket
    {
        public PcgUser User { get; }

        public PacketUserInfo(PcgUser user)
        {
            User = user;
        }
    }

    public class PacketAddCoins : WebSocketPacket
    {
    }

    public class PacketSetUserDefault : WebSocketPacket
    {
    }

    public class PacketNeedMoreCoin : WebSocketPacket
    {
    }

    public class PacketReqJoinRoom : WebSocketPacket
    {
        /// <summary>
        /// Sent as the enum name, such as "n1000"; the name also gives the room's price.
        /// </summary>
        public PcgRoomType CoinPriceType { get; set; }
    }

    public class PacketJoinRoom : WebSocketPacket
    {
        /// <summary>
        /// The tests read -1 as a refused join.
        /// </summary>
        public int RoomId { get; }

        public PacketJoinRoom(int roomId)
        {
            RoomId = roomId;
        }
    }

    public class PacketReqRoomInfo : WebSocketPacket
    {
    }

    public class PacketRoomInfo : WebSocketPacket
    {
        public PcgRoom Room { get; }

        public PacketRoomInfo(PcgRoom room)
        {
            Room = room;
        }
    }

    public class PacketRoomKick : WebSocketPacket
    {
    }

    public class PacketReqReady : WebSocketPacket
    {
    }

    public class PacketReqExitRoom : WebSocketPacket
    {
    }

    public class PacketEmoji : WebSocketPacket
    {
        public int Id { get; }
        public int EmojiIndex { get; }

        public PacketEmoji(int id, int emojiIndex)
        {
            Id = id;
            EmojiIndex = emojiIndex;
        }
    }

    public class PacketClientInput : WebSocketPacket
    {
        /// <summary>
        /// Battle multiplies this by Power and adds it to the coin of the seat on turn.
        /// </summary>
        public Vector2 Pos { get; set; }
    }

    public class PacketBattleState : WebSocketPacket
    {
        public bool IsRunning { get; }
        public int Turn { get; }
        public Vector2[] Coins { get; }
        public bool[] OnBoard { get; }

        /// <summary>
        /// The arrays are stored as passed; Battle passes its live coin and board arrays.
        /// </summary>
        public PacketBattleState(bool isRunning, int turn, Vector2[] coins, bool[] onBoard)
        {
            IsRunning = isRunning;
            Turn = turn;
            Coins = coins;
            OnBoard = onBoard;
        }
    }

    public class PacketPhysics : WebSocketPacket
    {
        public PcgPhysics Physics { get; }

        public PacketPhysics(PcgPhysics physics)
        {
            Physics = physics;
        }
    }

    public class PacketSavePhysics : WebSocketPacket
    {
    }
}
