/*
 * Runs the WebSocket server on the configured port, with each connection a Session at "/". Session
 * callbacks run on socket threads, so they only queue actions. Update runs those actions on the
 * frame loop, raising onOpen, onPacketArrive or onClose with the session id. SendPacket writes a
 * packet as JSON to one session.
 */
using System;
using System.Collections.Concurrent;
using PcgPacket;
using UnityEngine;
using UnityEngine.Events;
using WebSocketSharp;
using WebSocketSharp.Server;

public class NetworkManager : MonoBehaviour
{
    [SerializeField] int port;

    public UnityEvent<string, object> onOpen = new UnityEvent<string, object>();
    public UnityEvent<string, WebSocketPacket> onPacketArrive = new UnityEvent<string, WebSocketPacket>();
    public UnityEvent<string, object> onClose = new UnityEvent<string, object>();

    private WebSocketServer server;
    /// <summary>
    /// Concurrent because socket threads add to it while the frame loop empties it; actions run in
    /// the order they arrived.
    /// </summary>
    private ConcurrentQueue<Action> received = new ConcurrentQueue<Action>();

    private void Start()
    {
        server = new WebSocketServer(port);
        // The initializer hands each new session this manager, so its callbacks reach the queue.
        server.AddWebSocketService<Session>("/", e => e.network = this);
        server.Start();
    }

    // What the socket threads received is raised here, on the frame loop.
    private void Update()
    {
        while (received.TryDequeue(out var raise))
        {
            raise();
        }
    }

    public void SendPacket(WebSocketPacket packet, string id)
    {
        try
        {
            // An unknown or closed session id makes SendTo throw.
            server.WebSocketServices["/"].Sessions.SendTo(packet.ToJson(), id);
        }
        catch (InvalidOperationException)
        {
            // The session's socket has closed: its onClose is on the way.
        }
    }

    private class Session : WebSocketBehavior
    {
        public NetworkManager network;

        protected override void OnOpen()
        {
            network.received.Enqueue(() => network.onOpen.Invoke(ID, null));
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            // The JSON is parsed inside the queued action, so a malformed message fails on the
            // frame loop, not on the socket thread.
            network.received.Enqueue(() => network.onPacketArrive.Invoke(ID, WebSocketPacket.FromJson(e.Data)));
        }

        protected override void OnClose(CloseEventArgs e)
        {
            network.received.Enqueue(() => network.onClose.Invoke(ID, e));
        }
    }
}
