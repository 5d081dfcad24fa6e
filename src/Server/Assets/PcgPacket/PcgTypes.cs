/*
 * Holds the enums and data objects that the packets carry between the server and its clients.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace PcgPacket
{
    public enum PcgTable
    {
        User,
    }

    public enum PcgUserTableColumn
    {
        Name,
        Nickname,
    }

    public enum PcgRoomType
    {
        n100,
        n1000,
        /// <summary>
        /// Each name must be one letter followed by digits, because the price is parsed from it.
        /// </summary>
        n10000,
    }

    public static class PcgConverter
    {
        public static int RoomType2CoinPrice(PcgRoomType type)
        {
            // Drops the first character of the name and parses the rest: n10000 gives 10000.
            return int.Parse(type.ToString().Substring(1));
        }
    }

    public class PcgUser
    {
        public int Id { get; }
        public string Name { get; }
        public string Nickname { get; }
        public int GoldAmount { get; }
        public bool IsAdmin { get; }

        /// <summary>
        /// Needs columns id, name, nickname, gold_amount and is_admin in the row; id, gold_amount
        /// and is_admin are converted, and name and nickname are cast to string.
        /// </summary>
        public PcgUser(DataRow row)
        {
            Id = Convert.ToInt32(row["id"]);
            Name = (string)row["name"];
            Nickname = (string)row["nickname"];
            GoldAmount = Convert.ToInt32(row["gold_amount"]);
            IsAdmin = Convert.ToBoolean(row["is_admin"]);
        }
    }

    public class PcgRoom
    {
        public int Id { get; }
        public List<int> UserIds { get; }
        public List<int> OnPlayUserIds { get; }
        public List<bool> ReadyList { get; }
        public int HostId { get; }

        public PcgRoom(int id, List<int> userIds, List<int> onPlayUserIds, List<bool> readyList, int hostId)
        {
            Id = id;
            UserIds = userIds;
            OnPlayUserIds = onPlayUserIds;
            ReadyList = readyList;
            HostId = hostId;
        }
    }

    public class PcgPhysics
    {
        public float Power { get; set; }
        public float Bounciness { get; set; }
    }
}
