/*
 * Holds one connection's state: its session id, the user it signed in as, and the room it is in;
 * disconnecting leaves that room.
 */
using PcgPacket;

public class Client
{
    public string SessionId { get; }
    public PcgUser User { get; private set; }
    public Room Room { get; private set; }

    public Client(string sessionId)
    {
        SessionId = sessionId;
    }

    public void LogIn(PcgUser user)
    {
        User = user;
    }

    public void RenewUserInfo(PcgUser user)
    {
        User = user;
    }

    public void JoinRoom(Room room)
    {
        Room = room;
    }

    public void ExitRoom()
    {
        Room = null;
    }

    public void OnDisconnect()
    {
        // A client that never joined a room, or has left it, has no room to leave.
        Room?.ExitClient(this);
    }
}
