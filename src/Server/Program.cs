// The host: what Unity does from the scene files, then the frame loop.
using Assets.CoinSmashers.Scripts;
using UnityEngine;
using UnityEngine.SceneManagement;

SceneManager.AddScene("Main", server =>
{
    // Each property sets the component's field of that name before Awake runs.
    server.AddComponent<NetworkManager>(new { port = 7777 });
    // Must equal a name given to AddScene.
    server.AddComponent<Server>(new { battleScene = "Battle" });
});
SceneManager.AddScene("Battle", room =>
{
    room.AddComponent<Room>();
    room.AddComponent<Battle>();
    room.AddComponent<BaseBoard>();
});
Application.Run("Main");
