/*
 * Extends Mirror's NetworkManager so that, on server start, it finds or creates the
 * GameStateInterface and spawns the DatabaseAccessor as networked objects. It also registers
 * handlers that pass login and chat messages to the game state. Adding a player spawns the player
 * prefab and then tells the game state about the connection. A disconnect tells the game state
 * after the base cleanup. Most other overrides only call base; the empty ones do nothing, so
 * whatever the base versions would do is skipped.
 */
using Mirror;

using UnityEngine;

public class NewNetworkManager : NetworkManager
{
    public GameStateInterface gameState;
    public DatabaseAccessor database;

    #region Server System Callbacks

    public override void OnValidate()
    {
        base.OnValidate();
    }

    public override void Awake()
    {
        base.Awake();
        // Set after base.Awake, so the address is localhost from startup onward unless it is
        // changed later.
        networkAddress = "localhost";
    }

    public override void Start()
    {
        base.Start();
    }

    public override void LateUpdate()
    {
        base.LateUpdate();
        // Heartbeat log, once every 10000 frames.
        if (Time.frameCount % 10000 == 0)
        {
            Debug.Log(string.Format("NewNetworkManager is working, {0} seconds in, {1} frames", (int)Time.fixedTime, Time.frameCount));
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
    }

    public override void ConfigureHeadlessFrameRate()
    {
        base.ConfigureHeadlessFrameRate();
    }

    public override void OnApplicationQuit()
    {
        base.OnApplicationQuit();
    }

    public override void ServerChangeScene(string newSceneName)
    {
        base.ServerChangeScene(newSceneName);
    }

    public override void OnServerChangeScene(string newSceneName)
    {
    }

    public override void OnServerSceneChanged(string sceneName)
    {
    }

    public override void OnClientChangeScene(string newSceneName, SceneOperation sceneOperation, bool customHandling)
    {

    }

    public override void OnClientSceneChanged()
    {
        base.OnClientSceneChanged();
    }

    public override void OnServerConnect(NetworkConnectionToClient conn)
    {
        // Does not call base, so only this log runs on connect.
        Debug.Log(string.Format("New connection to server detected: ID={0}", conn.connectionId));
    }

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);
        Debug.Log(string.Format("Client called READY: ID={0}", conn.connectionId));
    }

    public override void OnServerAddPlayer(NetworkConnectionToClient conn)
    {
        // GetStartPosition returns null when there are no start positions, and the player then
        // spawns at the prefab's own position.
        Transform startPos = GetStartPosition();
        GameObject player = startPos != null
            ? Instantiate(playerPrefab, startPos.position, startPos.rotation)
            : Instantiate(playerPrefab);

        // Names the object after the connection id so it can be told apart in the hierarchy.
        player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
        NetworkServer.AddPlayerForConnection(conn, player);
        Debug.Log(string.Format("New player connected to Server: ID={0}", conn.connectionId));

        gameState.ConnectUser(conn);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        Debug.Log(string.Format("Disconnecting player from Server: ID={0}", conn.connectionId));
        // The base version removes the connection's player before the game state is told about the
        // disconnect.
        base.OnServerDisconnect(conn);
        Debug.Log(string.Format("Player disconnected from Server: ID={0}", conn.connectionId));
        gameState.DisconnectUser(conn.connectionId);
    }

    public override void OnServerError(NetworkConnectionToClient conn, TransportError error, string reason)
    {
        Debug.Log(string.Format("Transport exception detected: \n Connection details: ID={0} \n\n Exception details: \n error: {1}, \n reason: {2}", conn.connectionId, error, reason));
    }

    #endregion

    #region Client System Callbacks

    public override void OnClientConnect()
    {
        base.OnClientConnect();
    }

    public override void OnClientDisconnect()
    {
        base.OnClientDisconnect();
    }

    public override void OnClientNotReady()
    {

    }

    public override void OnClientError(TransportError error, string reason)
    {
        Debug.Log($"{error}, {reason}");
    }

    #endregion

    #region Host Calls

    public override void OnStartHost()
    {

    }
    #endregion

    #region Server Calls
    /// <summary>
    /// The game state is resolved before the handlers are registered; the handlers read the
    /// gameState field each time a message arrives.
    /// </summary>
    public override void OnStartServer()
    {
        CreateGameStateInterface();
        InitializeDatabaseAccessor();
        RegisterHandlers();
    }

    public override void OnStartClient()
    {

    }

    public override void OnStopHost()
    {
      
    }

    public override void OnStopServer()
    {

    }
    #endregion

    #region Client Calls

    public override void OnStopClient()
    {

    }

    #endregion

    #region Helper Functions

    void InitializeDatabaseAccessor()
    {
        GameObject dbPrefab = (GameObject)Resources.Load("DatabaseAccessor");
        database = Instantiate(dbPrefab).GetComponent<DatabaseAccessor>();
        // Spawned with no owner connection, so the server owns it.
        NetworkServer.Spawn(database.gameObject, null);
        Debug.Log(string.Format("Initializing Database Accessor: {0}", database));
        database.Init();
    }

    void CreateGameStateInterface()
    {
        // Reuses an existing instance, found by the name Unity gives an instantiated copy, so a
        // second server start does not create a duplicate.
        if (GameObject.Find("GameStateInterface(Clone)") != null)
        {
            Debug.Log("GameStateInterface already created.");
            gameState = GameObject.Find("GameStateInterface(Clone)").GetComponent<GameStateInterface>();
            return;
        }
        GameObject g = (GameObject)Resources.Load("GameStateInterface");
        gameState = Instantiate(g).GetComponent<GameStateInterface>();
        NetworkServer.Spawn(gameState.gameObject, null);
        Debug.Log(string.Format("Created New Game State Interface: {0}", gameState));
    }

    void RegisterHandlers ()
    {
        // Login messages tie the sender's connection id to the user sent; chat messages go
        // straight to the game state.
        NetworkServer.RegisterHandler<Messager.UserLoginMessage>((conn, msg) => gameState.SetUser(conn.connectionId, msg.user));
        NetworkServer.RegisterHandler<Messager.ChatEntryMessage>((conn, msg) => gameState.AddChatEntry(msg.chatEntry));
        Debug.Log("Registered Message Handlers on Server");
    }

    #endregion
}
