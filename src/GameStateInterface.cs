/*
 * Runs a networked group-chat session in which the server holds the authoritative state (users,
 * rooms, chat history, the current question, timers and per-answer sentiment) and Mirror sync
 * variables and RPCs mirror it to clients. On the server, chat enters through AddChatEntry or the
 * AddChatEntryAsync queue drained each Update. Each entry is stamped, stored, broadcast, counted
 * against its room and may trigger a batched sentiment request, whose results come back through
 * LogBatchUserSentiment and are merged into answerOptions. Moderator commands split users into
 * breakout rooms, end them, list room statistics and send messages to every room. Summary commands
 * feed room chat to a completion service and post the replies as moderator-only or observer
 * messages.
 */
using System.Collections.Generic;
using System.Linq;
using Mirror;
using System;
using UnityEngine;
using System.Threading.Tasks;


public class GameStateInterface : NetworkBehaviour
{
    [Header("Server Broadcast Varibales")]
    public static GameStateInterface instance;
    /// <summary>
    /// Set in InitVariables from the current time as a file-time number, so each reset starts a new
    /// session value that is sent with sentiment requests and uploads.
    /// </summary>
    public string sessionID;

    /// <summary>
    /// Keyed by connection ID for real users. Observer users sit under negative keys: -1000 for the
    /// global observer and -1000 minus the room ID for each breakout observer.
    /// </summary>
    public readonly SyncDictionary<int, User> userLookup = new SyncDictionary<int, User>();

    [SyncVar]
    public int topic = 0;
    [SyncVar(hook="SetQuestion")]
    public Question question = new Question();
    [SyncVar]
    public int round;
    [SyncVar]
    public int secondsLeft;
    [SyncVar(hook="SetChatMods")]
    public bool chatMods = false;
    [SyncVar(hook="SetIFrame")]
    public IFrameSettings iFrameSettings;
    public SyncList<AnswerSentiment> answerOptions = new SyncList<AnswerSentiment>();
    /// <summary>
    /// Maps an associated answer (key) to the main answer it is grouped under, so each associated
    /// answer has at most one main answer.
    /// </summary>
    public readonly SyncDictionary<string, string> answerAssociations = new SyncDictionary<string, string>();

    /// <summary>
    /// Rebuilt from the scene every server frame by UpdatePlayerList.
    /// </summary>
    public List<Player> players = new List<Player>();

    
    [Header("Chat Logs Variables")]
    public List<ChatEntry> chatLog = new List<ChatEntry>();
    /// <summary>
    /// Server-side full history of every accepted entry; chatLog is the trimmed, per-user view on a
    /// client.
    /// </summary>
    public List<ChatEntry> chatLogHistory = new List<ChatEntry>();

    [Header("Server Internal Variables")]
    private List<ChatEntry> asyncChats = new List<ChatEntry>();
    public List<Question> questionHistory = new List<Question>();
    private int messageNum;
    /// <summary>
    /// Distance, in breakout rooms, that Propagate sends each room's summary; it starts at 1 and
    /// grows by one per Propagate call.
    /// </summary>
    private int propagationIndex = 1;
    public List<APISentimentResponse> APILog = new List<APISentimentResponse>();
    /// <summary>
    /// Set when new sentiment arrives so the next Update republishes without waiting for
    /// incrementalUpdateTimer.
    /// </summary>
    private bool republishGlobalSentiment;

    [Header("STATIC CONSTANTS")]
    public static int MAX_MESSAGE_LENGTH = 2000;
    public static int MAX_MESSAGES_ON_CLIENT = 100;
    public static float INCREMENTAL_UPDATE_DELAY = 2f;
    public static int MAX_SECONDS_TO_ROOM_SENTIMENT_UPDATE = 15;

    [Header("References")]
    public Color observerColor;
    /// <summary>
    /// Fires the periodic republish of global sentiment every INCREMENTAL_UPDATE_DELAY seconds.
    /// </summary>
    private Timer incrementalUpdateTimer;
    /// <summary>
    /// Session countdown whose remaining time is copied into secondsLeft every server frame;
    /// SetTimer replaces it.
    /// </summary>
    private Timer timer;
    private DatabaseAccessor database;

    public SyncList<Room> rooms = new SyncList<Room>();
    /// <summary>
    /// Mirrors rooms[i].numMessages by index so clients receive per-room message counts.
    /// </summary>
    public SyncList<int> roomMessageCount = new SyncList<int>();
    [Header("Users")]
    public User systemUser;
    private User chatGPTUser;
    private User globalObserver;

    /// <summary>
    /// Client-side setup (system users, association callback) runs on every peer before the
    /// server-only early return. The order below matters: database must be found before the first
    /// AddChatEntry, because AddChatEntry calls database.LogNewData, and each room must be added
    /// before its welcome entries, because AddChatEntry looks up the entry's room.
    /// </summary>
    private void Start()
    {
        Debug.Log("GameStateInterface is alive");
        instance = this;
        
        SetupSystemUser();
        answerAssociations.Callback += OnAssociationsChanged;
        if (!isServer) { return; }
        Debug.Log("Start: starting server.");
        InitVariables();
        database = GameObject.Find("DatabaseAccessor(Clone)").GetComponent<DatabaseAccessor>();

        SetupGlobalObserver();

        timer = new Timer(90f);
        incrementalUpdateTimer = new Timer(INCREMENTAL_UPDATE_DELAY);

        // Room 0 is the global room that users join by default; room -1 is the moderator view that
        // shows all public chat.
        rooms.Add(new Room(0, "Global Room", RoomType.Global));
        AddChatEntry(new ChatEntry("Welcome to ThinkScape!", systemUser));
        AddChatEntry(new ChatEntry("Please keep chat on-topic, appropriate, and friendly.", systemUser, 0));

        rooms.Add(new Room(-1, "Moderator Control Room", RoomType.ModView));
        AddChatEntry(new ChatEntry("Welcome to the Mod Control Room.", systemUser, -1));
        AddChatEntry(new ChatEntry("All chats sent in any room will appear here, so you can monitor all chat from this space.", systemUser, -1));
        
        AddChatEntry(new ChatEntry("For a list of moderator commands, visit: https://docs.example/moderator-commands", systemUser, -1));
    }

    /// <summary>
    /// Server-only frame loop: it drains queued chats, refreshes players, republishes sentiment
    /// when due, polls every room for a pending sentiment request and syncs the countdown and
    /// per-room message counts.
    /// </summary>
    private void Update()
    {
        if (!isServer) { return; }
        ExecuteAsyncChats();
        UpdatePlayerList();
        MaybeRunIncrementalUpdate();
        MaybeHitSentimentAPI();
        secondsLeft = (int)timer.GetTimeRemaining();
        for (int i = 0 ; i < rooms.Count; i++){
            // Grows roomMessageCount as needed so index i is valid before it is written.
            if (roomMessageCount.Count <= i) { roomMessageCount.Add(0); }
            roomMessageCount[i] = rooms[i].numMessages;   
        }

    }

    /// <summary>
    /// Calling ServerSetQuestionTitle at the end triggers IncrementTopic, so after this topic is 1,
    /// not 0, and propagationIndex is 1 again.
    /// </summary>
    private void InitVariables()
    {
        sessionID = System.DateTime.Now.ToFileTimeUtc().ToString();
        round = 0;
        topic = 0; 
        propagationIndex = 1; 
        messageNum = 0;

        ServerSetQuestionTitle("Welcome to ThinkScape");

    }

    /// <summary>
    /// Polls every room each frame, so a room whose timer expired with unsent messages gets its
    /// request even if no new chat arrives.
    /// </summary>
    private void MaybeHitSentimentAPI()
    {
        foreach(Room r in rooms)
        {
            MaybeRequestSentimentFromAPI(r);
        }
    }

    private void MaybeRunIncrementalUpdate()
    {
        if (incrementalUpdateTimer.IsFinished() || republishGlobalSentiment)
        {
            republishGlobalSentiment = false;
            incrementalUpdateTimer.Reset();
            RepublishGlobalSentiment();
        }
    }

    /// <summary>
    /// Merges every room's answer-to-score map into one AnswerSentiment per answer text, adding one
    /// measurement per room that scored it. For example, "A" scored 0.4 in room 1 and 0.8 in room 2
    /// gives one entry with two measurements, finished by RecalculateMetrics with the total room
    /// count.
    /// </summary>
    private void RepublishGlobalSentiment()
    {

        List<AnswerSentiment> newAnswerOptions = new List<AnswerSentiment>();
        foreach (Room r in rooms)
        {

            Dictionary<string, float> roomSentiment = r.RoomSentiment();

            foreach(string option in roomSentiment.Keys)
            {
                
                var selected = newAnswerOptions.Find(o => o.answer == option);
                if (selected == null){
                    selected = new AnswerSentiment(option);
                    newAnswerOptions.Add(selected);
                }

                selected.AddSentimentMeasurement(r.id, roomSentiment[option]);
            }
        }
        // answerOptions is cleared and refilled in full, so clients always receive a complete new
        // list rather than a partial update.
        answerOptions.Clear();
        foreach(AnswerSentiment a in newAnswerOptions)
        {
            a.RecalculateMetrics(rooms.Count);
            answerOptions.Add(a);
        }

    }

    /// <summary>
    /// Runs on each peer when the associations dictionary changes; failures from the visualization
    /// controller are swallowed so a missing controller cannot break syncing.
    /// </summary>
    void OnAssociationsChanged(SyncIDictionary<string, string>.Operation op, string s1, string s2) {
        try{Debug.Log("CLIENT sees change"); SentimentVisController.instance.Redraw();}
        catch{}
    }

    private void SetupSystemUser()
    {
        systemUser = new User("System", Color.black, UserType.System);
        chatGPTUser = new User("ChatGPT 3.5", Color.gray, UserType.System);
    }

    private void SetupGlobalObserver()
    {
        globalObserver = new User("Global Observer", Color.gray, UserType.System);
        userLookup.Add(-1000, globalObserver);
    }

    public List<User> GetUserList()
    {
        return userLookup.Values.ToList();
    }

    /// <summary>
    /// Only the count taken at the start is processed, so entries queued while draining wait for
    /// the next frame. Each entry is removed from the front before it is added, which keeps the
    /// queue in arrival order.
    /// </summary>
    private void ExecuteAsyncChats()
    {
        if (asyncChats.Count > 0)
        {
            try
            {
                int numChats = asyncChats.Count;
                for (int i = 0; i < numChats; i++)
                {
                    Debug.Log(i);
                    Debug.Log(asyncChats.Count);
                    Debug.Log(asyncChats[0]);
                    ChatEntry next = asyncChats[0];
                    asyncChats.RemoveAt(0);
                    if (next != null) { AddChatEntry(next); }
                }
            }
            catch
            {
                Debug.LogError("Unclear failure with AsyncChats");
            }
        }
    }

    #region Rpc User Actions

    /// <summary>
    /// The new user is registered under its connection ID before the history is filtered by that
    /// user's room, so the client receives the last MAX_MESSAGES_ON_CLIENT public messages of the
    /// room it starts in.
    /// </summary>
    async public void ConnectUser(NetworkConnection c)
    {
        if (!isServer) { return; }
        userLookup.Add(c.connectionId, new User());
        c.identity.GetComponent<Player>().RpcSetID(c.connectionId);

        List<ChatEntry> last100Chat = GetLastChatEntries(chatLogHistory.Where(o => o.messageType == MessageClass.Public && o.room == userLookup[c.connectionId].room).ToList(), MAX_MESSAGES_ON_CLIENT);
        TargetAddChatList(NetworkServer.connections[c.connectionId], last100Chat);

    }

    public void DisconnectUser(int connectionID)
    {
        userLookup.Remove(connectionID);
    }
    
    void UpdatePlayerList()
    {
        players = GameObject.FindObjectsOfType<Player>().ToList();
    }

    /// <summary>
    /// Replaces the whole stored user under that connection, stamping the login time, then asks
    /// that player's object to refresh its view.
    /// </summary>
    public void SetUser(int connectionID, User u)
    {
        if (!isServer) { Debug.Log("Not called from server"); }
        u.loginTime = Time.time;
        userLookup[connectionID] = u;
        NetworkServer.connections[connectionID].identity.GetComponent<Player>().RpcUpdateView();

    }

    /// <summary>
    /// Queued instead of added at once; the async summary tasks use this path, and the entries are
    /// added in the next server Update.
    /// </summary>
    public void AddChatEntryAsync(ChatEntry c)
    {
        if (!isServer) { return; }
        if (c == null) { return; }
        asyncChats.Add(c);
    }

    /// <summary>
    /// While chatMods is on, Standard users' entries are dropped; System and Moderator entries
    /// still pass. Each accepted entry gets an ID from the running messageNum, the current topic,
    /// round and server time, is stored, logged, broadcast to all clients, counted in its room and
    /// offered to the sentiment batcher.
    /// </summary>
    public void AddChatEntry(ChatEntry c)
    {
        if (!isServer) { return; }
        if (chatMods && c.user.userType == UserType.Standard) { return; }
        Debug.Log($"Adding message, {c}, {c.message}");
        messageNum++;
        c.id = messageNum + 1;
        c.topic = topic;
        c.round = round;
        c.timestamp = Time.time;
        // Over-long messages keep both ends. With the limit 2000, a 2500-character message becomes
        // its first 1000 characters, "...", and its last 1000 characters, 2003 characters in all.
        if (c.message.Length > MAX_MESSAGE_LENGTH ) { c.message = c.message.Substring(0,MAX_MESSAGE_LENGTH - (MAX_MESSAGE_LENGTH / 2)) + "..." + c.message.Substring(c.message.Length - (MAX_MESSAGE_LENGTH / 2)); }
        chatLogHistory.Add(c);
        database.LogNewData();
        RpcAddChatEntry(c);

        rooms.Find(o => o.id == c.room).numMessages++;

        MaybePostToAPI(c);
    }

    /// <summary>
    /// unsentMessageCounter reaching 1 marks the first unsent message, so the room timer is
    /// restarted then and measures the wait since that message.
    /// </summary>
    public void MaybePostToAPI(ChatEntry c)
    {
        Room room = rooms.Find(o => o.id == c.room);
        room.unsentMessageCounter++;
        if (room.unsentMessageCounter == 1)
        {
            room.Timer().Reset();
        }
        MaybeRequestSentimentFromAPI(room);
    }

    /// <summary>
    /// Batches requests: it sends when five messages are pending, or when at least one is pending
    /// and the room timer has finished. The counter is zeroed before the request, so messages
    /// arriving meanwhile start a new batch. The last 10 non-system messages of the current round
    /// and topic are sent with the question text.
    /// </summary>
    private void MaybeRequestSentimentFromAPI(Room r)
    {
        if (r.unsentMessageCounter >= 5 || (r.unsentMessageCounter > 0 && r.Timer().IsFinished()))
        {
            r.unsentMessageCounter = 0;
            string chatHistory = GetChatRoomHistory(r.id, 10);
            StartCoroutine(
                ApiInterface.instance.PostChat(chatHistory, question.text, sessionID, r.id)
            );
        }
    }

    /// <summary>
    /// Builds a new public entry for the given room instead of reusing c, so each room copy gets
    /// its own ID and room field.
    /// </summary>
    public void AddChatEntry(ChatEntry c, int room)
    {
        if (!isServer) { return; }
        ChatEntry toAdd = new ChatEntry(c.message, c.user, room, MessageClass.Public);
        AddChatEntry(toAdd);
        Debug.Log($"Added chat: {toAdd}, {toAdd.room}, {room}");
    }

    public void AddLocalChatEntry(ChatEntry c)
    {
        chatLog.Add(c);
    }

    /// <summary>
    /// Stores the raw response in APILog, then files each user's scores under the reported room.
    /// Names are matched with or without the " (mod)" suffix that ChatEntriesToString adds for
    /// moderators. System users and names not found in that room are skipped; First throws on no
    /// match, which the catch turns into a warning.
    /// </summary>
    public void LogBatchUserSentiment(Dictionary<string, Dictionary<string, float>> batchSentiment, int room)
    {
        APILog.Add(new APISentimentResponse(UnityEngine.Time.time, room, batchSentiment));
        Room r = rooms.Find(o => o.id == room);
        Debug.Log(batchSentiment.Keys);
        foreach (string username in batchSentiment.Keys){
            Debug.Log(username);
            User u;
            try{
                u = userLookup.Values.Where(o => o.room == room && (o.username == username || (o.username + " (mod)") == username)).First();
                if (u.userType == UserType.System) {continue;}
            }catch{
                Debug.LogWarning($"USER NOT FOUND: {username}");
                continue;
            }
            if (!r.SentimentTracker().ContainsKey(u)) { r.SentimentTracker()[u] = new SentimentTracker(); }
            r.SentimentTracker()[u].LogNewSentiment(batchSentiment[username]);
        }
        // Recomputes the room's aggregate from the updated trackers and flags the global republish
        // for the next Update.
        r.UpdateRoomSentiment();        
        republishGlobalSentiment = true;
    }

    private void UpdateAllRoomsSentiments()
    {
        foreach (Room r in rooms)
        {
            r.UpdateRoomSentiment();
        }
    }

    /// <summary>
    /// User is read, modified and written back under the same key so the synced dictionary sends
    /// the change. The client then gets up to MAX_MESSAGES_ON_CLIENT of the messages meant for it
    /// in the new room. Passing room -1 skips the room filter in GetLastChatEntries, leaving only
    /// the IsMessageForUser filter.
    /// </summary>
    public void UpdateUserRoom(int id, int room)
    {
        Debug.Log($"Updating user room: moving {userLookup[id].username} (id: {id}) to room: {room}");
        User u = userLookup[id];
        u.room = room;
        userLookup[id] = u;
        List<ChatEntry> roomChat = GetLastChatEntries(chatLogHistory.Where(o => IsMessageForUser(o, u)).ToList(), MAX_MESSAGES_ON_CLIENT, room);
        TargetAddChatList(NetworkServer.connections[id], roomChat);
    }
    public void UpdateUserTyping(int id, bool isTyping)
    {
        User u = userLookup[id];
        u.isTyping = isTyping;
        userLookup[id] = u;
    }
    /// <summary>
    /// Breakout rooms are the only rooms with positive IDs, so any such room means a breakout is
    /// running.
    /// </summary>
    public bool IsInBreakout() { return rooms.Find(o => o.id > 0) != null;}

    /// <summary>
    /// A message is for a user when it is public in the user's room, public and the user is in the
    /// moderator view (-1), private and the user is sender or recipient, or moderator-only and the
    /// user is a moderator.
    /// </summary>
    public static bool IsMessageForUser(ChatEntry c, User u)
    {
        return (c.messageType == MessageClass.Public && c.room == u.room) || (c.messageType == MessageClass.Public && u.room == -1) || (c.messageType == MessageClass.Private && (u.uniqueID == c.toUserID || c.user.uniqueID == u.uniqueID)) || (c.messageType == MessageClass.ModOnly && u.userType == UserType.Moderator );
    }
    #endregion

    #region Setting GameState

    /// <summary>
    /// Sync hook: runs on clients when iFrameSettings changes and passes only the new settings to
    /// the controller.
    /// </summary>
    public void SetIFrame(IFrameSettings oldSettings, IFrameSettings newSettings)
    {
        IFrameController.instance.MaybeSetIFrameSettings(newSettings);
    }

    public void SetChatMods(bool oldBool, bool newBool)
    {
        HyperChatController.instance.ToggleChatMods(newBool);
    }


    #endregion

    #region Rpc Client Commands

    // Called on Client to add to their gameStateLocal;
    void SetQuestion(Question oldQuestion, Question newQuestion)
    {
        HyperChatController.instance.SetNewQuestion(newQuestion);

        ClearSentimentStructs();
    }

    [ClientRpc]
    public void RpcOnUserConnect(User u)
    {
        HyperChatController.instance.OnUserConnect(u);
    }

    [ClientRpc]
    public void RpcOnUserDisconnect(User u)
    {
        HyperChatController.instance.OnUserDisconnect(u);
    }

    [ClientRpc]
    public void RpcLogPropagation(int room1, int room2)
    {
        RoomVisualizationController.instance.PropagateMessage(room1, room2);
    }

    /// <summary>
    /// Every client logs every entry in the room visualization, but only entries meant for its
    /// local user enter chatLog, which is trimmed from the oldest end to MAX_MESSAGES_ON_CLIENT.
    /// </summary>
    [ClientRpc]
    public void RpcAddChatEntry(ChatEntry c)
    {
        RoomVisualizationController.instance.LogMessageInRoom(c);
        if (IsMessageForUser(c, HyperChatController.instance.localUser))
        {
            chatLog.Add(c);
            while (chatLog.Count > MAX_MESSAGES_ON_CLIENT) { chatLog = chatLog.Skip(1).ToList(); }
        }
    }

    [ClientRpc]
    public void RpcClearChatLog()
    {
        chatLog.Clear();
    }

    #endregion

    #region TargetRpc
    /// <summary>
    /// Runs only on the target client; entries whose ID already exists in chatLog are skipped, so
    /// resending history after a room change does not duplicate messages.
    /// </summary>
    [TargetRpc]
    public void TargetAddChatList(NetworkConnection target, List<ChatEntry> c_list)
    {
        Debug.Log($"Adding {c_list.Count} messages to this client's gamestateinterface");
        foreach (ChatEntry c in c_list) { 
            if (chatLog.Find(o => o.id == c.id) == null) {
                chatLog.Add(c);
            } else {
                Debug.Log($"Message already exists: {c.id}");
            }
        }
        Debug.Log("Successfully added messages.");
    }

    #endregion

    #region Answer Association Management
    /// <summary>
    /// Re-pointing an existing associated answer overwrites its main answer instead of adding a
    /// second entry. Every room's sentiment is then recomputed.
    /// </summary>
    public void SetNewAssociation(string mainAnswer, string associatedAnswer)
    {
        if (answerAssociations.ContainsKey(associatedAnswer)) { answerAssociations[associatedAnswer] = mainAnswer;}
        else {answerAssociations.Add(associatedAnswer, mainAnswer);}
        UpdateAllRoomsSentiments();
    }

    public void RemoveAssociation(string associatedAnswer)
    {
        answerAssociations.Remove(associatedAnswer);
        UpdateAllRoomsSentiments();
    }


    #endregion

    #region Mod Commands

    /// <summary>
    /// Rooms of type ModView are skipped. "Recent" means timestamps within the last 60 seconds of
    /// server time. The report is posted as a moderator-only system entry.
    /// </summary>
    public void ListRooms()
    {
        string roomList = $"ROOMS LIST:";
        for (int i = 0; i < rooms.Count; i++)
        {
            if (rooms[i].type == RoomType.ModView) { continue; }
            int roomID = rooms[i].id;
            int numUsers = GetUserList().Where(o => o.room == roomID).Count();
            int numMessages = chatLogHistory.Where(o => o.room == roomID).Count();
            int numRecentMessages = chatLogHistory.Where(o => o.room == roomID && o.timestamp > (Time.time - 60)).Count();
            roomList += $"\n -> {rooms[i].name} | {numUsers} users | {numMessages} messages | {numRecentMessages} recent messages";
        }

        ChatEntry c = new ChatEntry(roomList, systemUser, messageClass: MessageClass.ModOnly);
        AddChatEntry(c);

    }

    public void ListRoomViews()
    {
        string roomList = $"ROOM VIEWS:";
        foreach (Room r in rooms)
        {
            if (r.type == RoomType.ModView) { continue; }
            List<User> users = GetUserList().Where(o => o.room == r.id).ToList();
            int numMessages = chatLogHistory.Where(o => o.room == r.id).Count();
            int numRecentMessages = chatLogHistory.Where(o => o.room == r.id && o.timestamp > (Time.time - 60)).Count();
            roomList += $"\n\n_____________{r.name}________________\nStats: {users.Count} users | {numMessages} messages | {numRecentMessages} recent messages";
            // Sorted ascending, then reversed, so the first five are the highest scores in the
            // room.
            List<KeyValuePair<string, float>> top5Answers = r.RoomSentiment().OrderBy(o => o.Value).Reverse().Take(5).ToList();
            for(int i = 0; i<top5Answers.Count; i++){
                roomList += $"\n{i+1}) {top5Answers[i].Key} | Average Sentiment: {Math.Round(top5Answers[i].Value, 2)}";
            }

        }

        ChatEntry c = new ChatEntry(roomList, systemUser, messageClass: MessageClass.ModOnly);
        AddChatEntry(c);

    }

    /// <summary>
    /// Each answer's scores are summed after dividing by the total number of rooms, including ones
    /// where the answer has no score. For example, 0.6 in one room and 0.3 in another, with four
    /// rooms in the list, gives 0.15 + 0.075 = 0.225.
    /// </summary>
    public void ListGlobalViews()
    {
        string roomList = $"GLOBAL VIEWS:";
        Dictionary<string, float> globalSentiment = new Dictionary<string, float>();
        foreach (Room r in rooms)
        {
            foreach(KeyValuePair<string, float> sentimentScore in r.RoomSentiment())
            {
                if (!globalSentiment.ContainsKey(sentimentScore.Key)) { globalSentiment[sentimentScore.Key] = 0.0f; }
                globalSentiment[sentimentScore.Key] += sentimentScore.Value / rooms.Count;
            }
        }

        List<KeyValuePair<string, float>> top5Answers = globalSentiment.OrderBy(o => o.Value).Reverse().Take(5).ToList();
        for(int i = 0; i<top5Answers.Count; i++){
            roomList += $"\n{i+1}) {top5Answers[i].Key} | Average Sentiment: {Math.Round(top5Answers[i].Value, 2)}";
        }

        ChatEntry c = new ChatEntry(roomList, systemUser, messageClass: MessageClass.ModOnly);
        AddChatEntry(c);

    }

    /// <summary>
    /// During a breakout, non-moderators go to the breakout room with the fewest users, with ties
    /// going to the first room found. Moderators, and everyone when there is no breakout, go to
    /// room 0. If no breakout room exists, -1 is returned.
    /// </summary>
    public int GetRoomToJoin(User u) {
        if (IsInBreakout() && u.userType != UserType.Moderator)
        {
            int min = int.MaxValue;
            int minRoom = -1;
            foreach(int key in rooms.Where(o => o.id > 0).Select(o => o.id).ToList())
            {
                int numUsers = GetUserList().Where(o => o.room == key).Count();
                if (numUsers < min) { minRoom = key; min = numUsers;}
            }
            return minRoom;
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Any running breakout is ended first, so rooms 1..numRooms are created fresh, each with a
    /// welcome entry and an observer user keyed -1000 minus the room ID.
    /// </summary>
    public void Breakout(int numRooms)
    {
        
        if (numRooms < 1) { Debug.LogError("Num Rooms allocated is less than 1"); return;}
        if (rooms.Find(o => o.id > 0) != null) { Debug.Log("Exiting Breakout before creating a new breakout.");EndBreakout(); }
        for (int roomID=1; roomID < numRooms + 1; roomID++)
        {
            if (rooms.Find(o => o.id == roomID) == null)
            {
                rooms.Add(new Room(roomID, $"ThinkTank {roomID}", RoomType.ThinkTank));
                 AddChatEntry(new ChatEntry($"Welcome to ThinkTank {roomID}", systemUser, roomID));
                User observer = new User($"Observer {roomID}", observerColor, UserType.System);
                observer.room = roomID;
                userLookup.Add(-1000 - roomID, observer);
            }
        }
        Debug.Log($"New rooms: {rooms}");
        List<int> connectionIDs = userLookup.Where(o => o.Value.userType == UserType.Standard).Select(o => o.Key).ToList();
        Debug.Log($"Partitioning connections: {connectionIDs}");

        List<Room> validRooms = new List<Room>();
        rooms.Where(o => o.id > 0).CopyTo(validRooms);
        
        // Standard users are dealt out at random without repeating a room until every room has had
        // one user, then the pool is refilled. Seven users over three rooms therefore end up with
        // 3, 2 and 2 users in some order.
        foreach (int id in connectionIDs)
        {
            Room r = validRooms[UnityEngine.Random.Range(0, validRooms.Count)];
            UpdateUserRoom(id, r.id);
            NetworkServer.connections[id].identity.GetComponent<Player>().RpcUpdateView();
            validRooms.Remove(r);
            if (validRooms.Count == 0) { rooms.Where(o => o.id > 0).CopyTo(validRooms);}

        }
        Debug.Log("Finished Partitioning");
    }

    /// <summary>
    /// Breakout rooms are removed first, then non-system users in positive rooms are moved back to
    /// room 0 and refreshed. System users outside room 0, which include the per-room observers, are
    /// removed, and the visualization is rebuilt from the remaining rooms.
    /// </summary>
    public void EndBreakout()
    {
        rooms.RemoveAll(o => o.id > 0);
        List<int> connectionIDs = userLookup.Where(o => o.Value.room > 0 && o.Value.userType != UserType.System).Select(o => o.Key).ToList();
        foreach (int id in connectionIDs)
        {
            UpdateUserRoom(id, 0);
            NetworkServer.connections[id].identity.GetComponent<Player>().RpcUpdateView();
        }
        List<KeyValuePair<int, User>> observers = userLookup.Where(o => o.Value.userType == UserType.System && o.Value.room != 0).ToList();
        for (int i = 0; i < observers.Count; i++)
        {
            userLookup.Remove(observers[i].Key);
        }
        RoomVisualizationController.instance.Init(rooms.ToList());
        Debug.Log("Finished End Breakout");
    }
    
    
    /// <summary>
    /// Copies the entry into every non-ModView room through AddChatEntry(c, room), so each copy is
    /// a separate public entry with its own ID.
    /// </summary>
    public void SendToAllRooms(ChatEntry c)
    {
        Debug.Log($"Sending to all... {c.user.username} {c.message}, {c}");
        foreach (Room r in rooms)
        {
            if (r.type == RoomType.ModView) { continue; }
            Debug.Log($"Sending to room {r}");
            AddChatEntry(c, r.id);
        }
        Debug.Log("Finished Send all");
    }

    /// <summary>
    /// Sends to the first user with that exact username; when no one matches, nothing is sent.
    /// </summary>
    public void TrySendDirectMessage(User u, string username, string message)
    {
        User recipient = userLookup.Values.Where(o => o.username == username).FirstOrDefault();
        if (recipient == null) { Debug.Log("No User Found"); return;}
        SendDirectMessage(u, recipient, message);
    }

    /// <summary>
    /// Private messages are stored under room -1, so they count toward the moderator view's message
    /// total and are shown only to sender and recipient by IsMessageForUser.
    /// </summary>
    public void SendDirectMessage(User u, User recipient, string message)
    {
        ChatEntry c = new ChatEntry(message, u, -1, MessageClass.Private, recipient.uniqueID);
        AddChatEntry(c);
    }

    #endregion

    #region Chat Handling

    /// <summary>
    /// One line per entry as "name: message"; moderators get " (mod)", which the prompts and
    /// LogBatchUserSentiment depend on.
    /// </summary>
    public string ChatEntriesToString(List<ChatEntry> chatEntries)
    {
        string res = "";
        foreach(ChatEntry c in chatEntries)
        {
            string suffix = c.user.userType == UserType.Moderator ? " (mod)" : "";
            res += $"{c.user.username}{suffix}: {c.message}\n";
        }
        return res;
    }

    /// <summary>
    /// Null round or topic means the current one. System-user entries are excluded, so welcome text
    /// and earlier summaries are not fed back to the completion service.
    /// </summary>
    public string GetChatRoomHistory(int room, int limit=50, int? round_select = null, int? topic_select = null)
    {
        if (round_select is null) { round_select = round; }
        if (topic_select is null) { topic_select = topic; }
        List<ChatEntry> chatEntries = chatLogHistory.Where(o => o.room == room && o.user.userType != UserType.System && o.round == round_select && o.topic == topic_select).ToList();
        chatEntries = GetLastChatEntries(chatEntries, limit);
        return ChatEntriesToString(chatEntries);
    }
    /// <summary>
    /// Keeps the last limit entries in order: 150 entries with limit 100 skips the first 50. A room
    /// of -1 means no room filter, so the moderator view's ID cannot be used to filter here.
    /// </summary>
    public static List<ChatEntry> GetLastChatEntries(List<ChatEntry> chatEntries, int limit, int room = -1)
    {
        List<ChatEntry> res;
        if (room == -1)
        {
            res = chatEntries.Skip(Mathf.Max(0, chatEntries.Count() - limit)).ToList();
        }
        else
        {
            res = chatEntries.Where(o => o.room == room).ToList();
            res = res.Skip(Mathf.Max(0, res.Count() - limit)).ToList(); 
            
        }
        return res;
    }

    #endregion

    #region GPT Commands


    /// <summary>
    /// The full prompt is first shown to moderators as a moderator-only entry; the reply is posted
    /// as a normal entry from the chatGPTUser account.
    /// </summary>
    async public void SummarizeRoom(int room)
    {
        Debug.Log($"Summarizing room: {room}");
        string chatHistory = GetChatRoomHistory(room);
        string promptAugment = "This is a block of chat dialog in which a moderator labeled (mod) asks a question to a group of participants. Please summarize the main points raised in the dialog. Also, please identify the response that had the greatest level of support among chat participants. And finally, identify which participants supported that point and which participants expressed conflicting views: \n";
        promptAugment += (chatHistory);
        AddChatEntry(new ChatEntry("Asked ChatGPT:\n" + promptAugment, systemUser, messageClass: MessageClass.ModOnly));
        string res = await ChatGPTInterface.GetCompletion(promptAugment);
        AddChatEntry(new ChatEntry(res, chatGPTUser));
        Debug.Log("Finished Summarize");
    }

    /// <summary>
    /// Only breakout rooms (ID above 0) are summarized. Their jobs run concurrently and are joined
    /// in room order before one combined prompt is sent. The final reply is posted from the global
    /// observer into every room, including rooms 0 and -1.
    /// </summary>
    async public void SummarizeGlobal()
    {
        Debug.Log($"Summarizing Global history for topic {topic} {round}" );
        string roomSummaries = "";
        List<Task<string>> roomSummaryJobs = new List<Task<string>>();
        foreach (Room r in rooms)
        {
            if (r.id <= 0) { continue;}
            roomSummaryJobs.Add(GetRoomSummaryByRound(r.id));

        }
        string[] roomSummaryData = await Task.WhenAll(roomSummaryJobs);
        foreach(string s in roomSummaryData){
            Debug.Log(s);
            roomSummaries += s;
        }
        Debug.Log("All Group Summaries collected");


        string promptAugment = "You are a chat summarizer. You will receive summaries of different chats discussing the same question. Please take those summaries and write one global summary determining which answers had the most support. Also include the reasoning as to why each choice was made. Begin your reply with: 'Hi, I'm the global observer. I watched all of the groups, and the collective opinion was'. If there was no substantial chat, respond by saying: 'No discussion present.'\n```" + roomSummaries + "```";
        AddChatEntry(new ChatEntry("Asked ChatGPT:\n" + promptAugment, systemUser, messageClass: MessageClass.ModOnly));
        string res = await ChatGPTInterface.GetCompletion(promptAugment);
        foreach (Room r in rooms)
        {
            AddChatEntry(new ChatEntry(res, globalObserver, r.id));    
        }

    }

    /// <summary>
    /// Each breakout room sends to the room propagationIndex rooms ahead, wrapping past the largest
    /// room ID. With rooms 1-3 and index 1, room 3 sends to (3 % 3) + 1 = 1; with index 2, room 1
    /// sends to 3. The index grows before the jobs finish, so the next call shifts one room
    /// further.
    /// </summary>
    async public void Propagate()
    {
        Debug.Log($"Propagating summaries from each room to one that is {propagationIndex} rooms away");
        List<Task> jobs = new List<Task>();
        foreach (Room room in rooms)
        {
            if (room.id <= 0) { continue; }
            int receiverRoom = ((room.id + propagationIndex - 1) % rooms.Select(o => o.id).Max()) + 1;
            jobs.Add(PropagateRoomSummary(room.id, receiverRoom));
        }
        propagationIndex++;

        Task t = Task.WhenAll(jobs);
        try{
            // Failures are swallowed here because each PropagateRoomSummary already catches and
            // logs its own errors.
            await t;
        }catch{}
        Debug.Log($"All Propagations completed. Propagation Index: {propagationIndex}, {t.IsCompleted}");
    }

    /// <summary>
    /// Rounds are summarized one after another, from 0 through the current round, each posted for
    /// moderators, and those round summaries are then merged into one room summary prefixed with
    /// the room ID.
    /// </summary>
    async Task<string> GetRoomSummaryByRound(int roomID)
    {
        string roundSummaries = "";
        for (int roundID = 0; roundID <= round; roundID++)
        {
            string roundSummary = await GetRoomSummary(roomID, roundID);
            AddChatEntry(new ChatEntry(roundSummary, chatGPTUser, messageClass: MessageClass.ModOnly));
            roundSummaries += $"ROUND {roundID}: \n{roundSummary}\n\n";
        }
        string promptAugment = "You are a chat summarizer. You will receive summaries of rounds of chat in a series of triple-backticks. Please take those summaries and write one summary of the chat room's reasoning splitting by question if multiple were asked. Please provide the main points discussed and some of the reasoning for and against the main answers considered. Avoid mentioning any individuals by name.If there was no substantial chat, respond by saying: 'No discussion present'. \n\n ```" + roundSummaries + "```";
        AddChatEntry(new ChatEntry("Asked ChatGPT:\n" + promptAugment, systemUser, messageClass: MessageClass.ModOnly));
        string res = await ChatGPTInterface.GetCompletion(promptAugment);
        AddChatEntry(new ChatEntry(res, chatGPTUser, messageClass: MessageClass.ModOnly));
        return $"Room {roomID}: {res}\n\n";
    }

    /// <summary>
    /// Topic is always the current one; a null round means the current round.
    /// </summary>
    async Task<string> GetRoomSummary(int roomID, int? roundID = null)
    {
        string chatHistory = GetChatRoomHistory(roomID, round_select: roundID);

        string promptAugment = "You are a chat summarizer. You will be provided a block of chat dialog encapsulated in triple backticks in which a moderator labeled (mod) asks a question to a group of participants. Please summarize the main points raised in the dialog. Also, please identify the response that had the greatest level of support among chat participants. And finally, identify which participants supported that point and which participants expressed conflicting views: If there was no substantial chat, respond by saying: No discussion present. \n\n```" + chatHistory + "```\n";
        AddChatEntryAsync(new ChatEntry($"{roomID} | Asked ChatGPT:\n" + promptAugment , systemUser, messageClass: MessageClass.ModOnly));
        string res = await ChatGPTInterface.GetCompletion(promptAugment);
        return res;
    }


    /// <summary>
    /// The first summary is reduced to a bulleted list. The receiving room is sent that list,
    /// posted by the source room's observer (key -1000 minus the source room). Any failure,
    /// including a missing observer, is caught and logged, so one room cannot stop the others.
    /// </summary>
    async Task PropagateRoomSummary(int room, int receiverRoom)
    {

        try{
                Debug.Log($"Propagating from {room} to {receiverRoom}");
                string summary = await GetRoomSummary(room);
                RpcLogPropagation(room, receiverRoom);
                AddChatEntryAsync(new ChatEntry($"{room} => {receiverRoom} | Received from ChatGPT:\n" + summary, systemUser, messageClass: MessageClass.ModOnly));
                string promptAugment = $"You are a chat summarizer. You will be provided a text block in triple quotes, and your task is to summarize the key points in the text block as a bulleted list, in the format:\n\n-Idea 1\n-Idea 2\n...\n-Idea N \n\nFor example, with input: The group discussed the best inventions of the 20th century. `The group thought that Antibiotics was the most important invention, because of the number of lives it saved. Computers was also considered important, because of the impact today that computers have. `\n\nYou might output:\n\n-Antibiotics was the most important invention, because of the number of lives it saved.\n-Computers was also considered important, because of the impact today that computers have\n\nPlease summarize the key points in this text in the fewest words possible: ```" + summary + "```";
                AddChatEntryAsync(new ChatEntry($"{room} => {receiverRoom} | Asking ChatGPT:\n" + promptAugment, systemUser, messageClass: MessageClass.ModOnly));
                string gptSummary = await ChatGPTInterface.GetCompletion(promptAugment);
                AddChatEntryAsync(new ChatEntry($"{room} => {receiverRoom} | Received from ChatGPT:\n" + gptSummary, chatGPTUser, messageClass: MessageClass.ModOnly));
                try{
                    // Drops any preface before the first "-" so the message starts at the list.
                    // With no dash, IndexOf returns -1, Substring throws, and the full reply is
                    // kept.
                    gptSummary = gptSummary.Substring(gptSummary.IndexOf("-"));
                }catch{
                    Debug.LogWarning($"{room} => {receiverRoom} | Formatting failed");
                }
                string message = $"My observations from group {room} are: \n{gptSummary}";
                    User observer = userLookup.First(o => o.Key == (-1000 - room)).Value;
                    AddChatEntryAsync(new ChatEntry(message, observer, receiverRoom));
                Debug.Log("Finished Summarize");
            }
            catch{
                Debug.Log($"Propagation failed! {room}, {receiverRoom}");
            }
    }

    #endregion

    #region Game Flow

    /// <summary>
    /// A new topic restarts the round count and the propagation distance.
    /// </summary>
    public void IncrementTopic()
    {
        Debug.Log("Incrementing Topic");
        topic += 1;
        round = 0;
        propagationIndex = 1;
    }

    public void IncrementRound()
    {
        Debug.Log("Incrementing Round");
        round += 1;
    }

    /// <summary>
    /// The upload runs before anything is cleared so it contains the full session. After clearing,
    /// EndBreakout returns everyone to room 0 and InitVariables starts a new session ID and welcome
    /// question.
    /// </summary>
    public void ResetServer()
    {
        Debug.Log("Resetting Server");
        database.UploadGameState(chatLogHistory.ToList(), sessionID, questionHistory);
        ClearServerHistory();
        ClearClientHistory();
        ClearSentimentStructs();
        EndBreakout();
        InitVariables();
    }

    #endregion

    #region Clear Data
    public void ClearServerHistory()
    {
        chatLogHistory.Clear();
        questionHistory.Clear();
    }

    public void ClearClientHistory()
    {
        RpcClearChatLog();
    }

    /// <summary>
    /// Clears server-side sentiment, including every room's trackers and aggregates; it also runs
    /// on clients through the SetQuestion hook.
    /// </summary>
    public void ClearSentimentStructs()
    {
        
        APILog.Clear();
        answerOptions.Clear();
        answerAssociations.Clear();
        foreach(Room r in rooms)
        {
            r.SentimentTracker().Clear();
            r.RoomSentiment().Clear();
        }
    }

    #endregion

    #region Juction Box commands
    
    /// <summary>
    /// Moves the first user with that username; First throws when no user matches, which is caught
    /// and logged.
    /// </summary>
    public void MoveUser(string username, int room)
    {
        try{
            int connectionID = userLookup.Where(o => o.Value.username == username).Select(o => o.Key).First();
            UpdateUserRoom(connectionID, room);
        }catch{
            Debug.Log("User not found: " + username);
        }
    }

    /// <summary>
    /// Replaces the countdown; Update copies its remaining seconds into secondsLeft from the next
    /// frame.
    /// </summary>
    public void SetTimer(int time) 
    {
        timer = new Timer(time);
    }

    /// <summary>
    /// Assigning question triggers the SetQuestion hook on clients. The question is archived for
    /// the upload in ResetServer, and the topic advances, which resets round and propagation.
    /// </summary>
    public void ServerSetQuestionTitle(string title)
    {
        question =new Question(title, Time.time);
        questionHistory.Add(question);
        IncrementTopic();
    }

    public void LoadIFrame(string s, IFrameMode mode, string numRooms="")
    {
        Debug.Log($"Loading iframe: {s}, with mode: {mode} {Enum.GetName(typeof(IFrameMode), mode)}");
        iFrameSettings = new IFrameSettings(s, mode, numRooms);
    }

    /// <summary>
    /// Keeps the current URL and only switches the mode to Closed, so the sync hook delivers a
    /// closed state for the same page.
    /// </summary>
    public void CloseIFrame()
    {
        Debug.Log($"Closing iframe:");
        iFrameSettings = new IFrameSettings(iFrameSettings.url, IFrameMode.Closed, "");
    }

    /// <summary>
    /// The announcement is posted after the flag is set, but it comes from a System user, so the
    /// mods-only filter in AddChatEntry does not block it.
    /// </summary>
    public void ChatMods()
    {
        chatMods = true;
        AddChatEntry(new ChatEntry("Chat has been set to Mods Only", systemUser));
    }

    public void ChatOpen()
    {
        chatMods = false;
        AddChatEntry(new ChatEntry("Chat has been opened to all users", systemUser));
    }

    #endregion

}
