using PcgPacket;

/// <summary>
/// This is a struct, so edits must go through slotList[i]. Changing a copy leaves the room
/// unchanged.
/// </summary>
public struct RoomSlot
{
    public Client client;
    public bool isReady;
    public PcgUser onPlayClient;

    // The seat is held by its client, else by the player still playing in it.
    public PcgUser UserInSlot => client?.User ?? onPlayClient;
}
