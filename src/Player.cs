/*
 * Mirror player object that carries one client's chat input and moderator slash-commands to the
 * server. Client-side methods such as HandleModCommand and HandleChat match typed text by
 * lower-cased prefix and call a Command. Each Command runs on the server and hands the work to
 * GameStateInterface.instance; most first check IsModerator, which looks up the caller by
 * connection id. Two ClientRpc methods go back to the owning client: RpcSetID stores the
 * connection id, and RpcUpdateView uses that id to reload the user and redraw through
 * HyperChatController. Update keeps searching for the "App" object until hyperChat is set, and the
 * Messager component is fetched lazily.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Player : NetworkBehaviour
{
    /// <summary>
    /// Found at runtime by FindHyperChat. RpcUpdateView and ChangeRoom call RedrawChat on it, so
    /// they depend on that search having succeeded.
    /// </summary>
    public HyperChatController hyperChat;
    /// <summary>
    /// On the owning client this is replaced from the server's userLookup in RpcUpdateView. On the
    /// server it is written directly by CmdSetUserRoom.
    /// </summary>
    public User user;
    /// <summary>
    /// Keeps its default of 0 until RpcSetID arrives, and is then the key RpcUpdateView uses to
    /// read userLookup.
    /// </summary>
    public int connectionID;
    /// <summary>
    /// Assigned in Start on the local player, or on demand by LoginUser when Start has not run it.
    /// </summary>
    private Messager messager;
    public bool inactive;
    

    void Start()
    {
        // Non-local copies of this player skip caching the Messager, so only the owning client's
        // instance has it after Start.
        if (!isLocalPlayer)
        {
            return;
        }
        
        SetupMessager();
    }

    /// <summary>
    /// Polls every frame while hyperChat is unset, so a player spawned before the "App" object
    /// exists still connects once the object appears.
    /// </summary>
    private void Update()
    {
        if (hyperChat == null)
        {
            FindHyperChat();
        }
    }

    private void FindHyperChat()
    {
        // If "App" is not found, the chained GetComponent call throws and the catch swallows it,
        // leaving hyperChat null so Update tries again next frame.
        try
        {
            hyperChat = GameObject.Find("App").GetComponent<HyperChatController>();

            // Only the owning client's instance registers itself as hyperChat.localPlayer, so
            // remote player copies never take that slot.
            if (isLocalPlayer)
            {
                hyperChat.localPlayer = this;
            }
            
        }
        catch
        {
            
        }
    }

    private void SetupMessager()
    {
        messager = GetComponent<Messager>();
    }

    public void LoginUser(User user)
    {
        // Covers a call that comes before Start, or on an instance whose Start returned early, so
        // SendUserLogin always has a component to call.
        if (messager == null)
        {
            SetupMessager();
        }
        
        messager.SendUserLogin(user);
    }

    public void TryJoinRoom(int roomNum)
    {
        CmdJoinRoom(roomNum);
    }

    /// <summary>
    /// Expects text like "/join 3" and parses the word after the first space. "/join" alone or
    /// "/join abc" throws, the error is logged, and no Command is sent.
    /// </summary>
    public void TryJoinRoom(string s)
    {
        try
        {
            int roomNum = int.Parse(s.Split(' ')[1]);
            CmdJoinRoom(roomNum);
        }
        catch
        {
            Debug.Log("Not able to join room, or argument not convertible to int: " + s);
        }
    }
    
    /// <summary>
    /// Server side. A room is assigned when u.room matches no existing room id, or when a breakout
    /// is running and a non-moderator sits in room 0 (&amp;&amp; binds tighter than ||). The newly
    /// placed user then gets a welcome direct message from systemUser; the ThinkTank wording is
    /// used only when the assigned room is above 0.
    /// </summary>
    [Command]
    public void CmdSetUser(User u, bool firstLogin)
    {
        Debug.Log("Before 1 ");
        // Handle user updates (including Room)
        if (
            GameStateInterface.instance.rooms.Find(o => o.id == u.room) == null 
            || u.room == 0 && GameStateInterface.instance.IsInBreakout() && u.userType != UserType.Moderator
            )
        {   
            Debug.Log(string.Format("Assigning Room, was: {0}",u.room));
            u.room = GameStateInterface.instance.GetRoomToJoin(u);
            string directMessage1 = "Welcome, " + u.username + ". You've joined a ThinkScape session in progress. The topic we're discussing is: '" + GameStateInterface.instance.question.text + "'. We've placed you in a ThinkTank with a few other people. Please join the discussion: let the group know your thoughts! Remember to be civil, open to new ideas, and back up your thoughts with reasoning.";
            string directMessage2 = "Welcome, " + u.username + ". You've joined a ThinkScape session in progress. The topic we're discussing is: '" + GameStateInterface.instance.question.text + "'. Please join the discussion! Remember to be civil, open to new ideas, and back up your thoughts with reasoning.";
            GameStateInterface.instance.SendDirectMessage(GameStateInterface.instance.systemUser, u, u.room > 0 ? directMessage1 : directMessage2);
        }

        if (firstLogin)
        {
            // Time.time here is the server's clock. It is set only on the first login, so later
            // updates keep the original value.
            u.loginTime = Time.time;
        }

        // The lookup key comes from the server-side connection, not from the client-sent User.
        // SetUser runs before UpdateUserRoom, so the room update acts on the stored record.
        GameStateInterface.instance.SetUser(connectionToClient.connectionId, u);
        GameStateInterface.instance.UpdateUserRoom(connectionToClient.connectionId, u.room);
        Debug.Log("After 2");
    }

    /// <summary>
    /// With requiresAuthority false, any client can invoke this on this object. It changes only
    /// this object's server-side user field, not userLookup.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdSetUserRoom(int room)
    {
        Debug.Log(string.Format("Cmd Set User Room: {0}, {1}", room, user.username));
        user.room = room;
    }

    [Command]
    public void CmdSendChatEntry(ChatEntry c)
    {
        GameStateInterface.instance.AddChatEntry(c);
    }

    /// <summary>
    /// Runs on every client, but only the owner refreshes. It needs connectionID already set by
    /// RpcSetID and hyperChat already found.
    /// </summary>
    [ClientRpc]
    public void RpcUpdateView()
    {
        if (!isLocalPlayer)
        {
            Debug.Log("Not local");
            return;
        }

        user = GameStateInterface.instance.userLookup[connectionID];
        hyperChat.RedrawChat();
    }

    [ClientRpc]
    public void RpcSetID(int id)
    {
        if (!isLocalPlayer)
        {
            Debug.Log("Not local");
            return;
        }

        connectionID = id;
    }

    /// <summary>
    /// Purely local: it updates the cached user and redraws, and sends nothing to the server.
    /// </summary>
    public void ChangeRoom(int room)
    {
        Debug.Log(string.Format("Changing user room: {0} to {1}", user.username, room));
        user.room = room;
        hyperChat.RedrawChat();
    }

    /// <summary>
    /// Anything that is not /rooms or /stats is sent as ordinary chat, including unknown slash
    /// commands from non-moderators.
    /// </summary>
    public void HandlePlayerCommand(string s)
    {
        if (s.ToLower().StartsWith("/rooms"))
        {
            CmdRooms();
        }
        else if (s.ToLower().StartsWith("/stats"))
        {
            PrintStats();
        }
        else
        {
            HandleChat(s);
        }
    }
    
    public void HandleChat(string s)
    {
        // Empty input is dropped. Otherwise a Public entry is built from HyperChatController's
        // localUser and its current room.
        if (s.Length > 0)
        {
            ChatEntry chatEntry =
                new ChatEntry(s,
                    HyperChatController.instance.localUser,
                    HyperChatController.instance.localUser.room,MessageClass.Public,"");
            CmdSendChatEntry(chatEntry);
        }
    }

    public void HandleModCommand(string s)
    {
        // Every command is sent to the server log first, including the "/multi" wrapper and each
        // of its parts. The server drops the log entry if the sender is not a moderator.
        CmdLogModCommand(s, user); 
        
        // Matching is by prefix, and the first branch that matches wins. A new command whose name
        // starts with an earlier command's name would never be reached. Anything unmatched falls
        // through to HandlePlayerCommand.
        if (s.ToLower().StartsWith("/multi"))
        {
            // Handle multi: split into multiple commands separated by slash, do by iteration
            var words = s.Split('/').ToList();
            // Example: "/multi /rooms /chatopen" splits on '/' into "", "multi ", "rooms ",
            // "chatopen". Skipping two leaves "rooms " and "chatopen", and each is run again with
            // "/" put back in front.
            var commands = words.Skip(2).ToList();
            foreach (var word in commands)
            {
                HandleModCommand("/" + word);
            }
        }
        else if (s.ToLower().StartsWith("/rooms"))
        {
            // Get room list
            CmdRooms();
        }        
        else if (s.ToLower().StartsWith("/roomviews"))
        {
            // Summarize Room readouts
            CmdRoomReadout();
        }
        else if (s.ToLower().StartsWith("/globalviews"))
        {
            // Summarize Global Readouts
            CmdGlobalReadout();
        }
        else if (s.ToLower().StartsWith("/breakout"))
        {
            // Create Breakout rooms
            CmdBreakout(s);
        }
        else if (s.ToLower().StartsWith("/endbreakout"))
        {
            // End Breakout rooms
            CmdEndBreakout();
        }
        else if (s.ToLower().StartsWith("/join"))
        {
            // Join a room
            TryJoinRoom(s);
        }
        else if (s.ToLower().StartsWith("/chatall"))
        {
            // Send String to all Rooms
            CmdChatAll(s);
        }
        else if (s.ToLower().StartsWith("/chatmods"))
        {
            CmdChatMods();
        } 
        
        else if (s.ToLower().StartsWith("/chatopen"))
        {
            CmdChatOpen();
        }    
        
            
        else if (s.ToLower().StartsWith("/summarizeroom"))
        {
            // Create summary of a room
            CmdSummarize(s);
        }
        else if (s.ToLower().StartsWith("/summarizeglobal"))
        {
            // Create summary of all rooms
            CmdSummarizeGlobal(s);
        }
        else if (s.ToLower().StartsWith("/propagate"))
        {
            CmdPropagate();
        }
        else if (s.ToLower().StartsWith("/newround"))
        {
            // Start a new round
            CmdNewRound();
        }
        else if (s.ToLower().StartsWith("/newtopic"))
        {
            // Start a new topic
            CmdNewTopic();
        }
        else if (s.ToLower().StartsWith("/newsession"))
        {
            // Reset the server for a new session
            CmdNewSession();
        }
        else if (s.ToLower().StartsWith("/clearchat"))
        {
            // Clear the chat history of the clients
            CmdClearChat();
        }
        else if (s.ToLower().StartsWith("/move"))
        {
            // Move a user to another room
            CmdMoveUser(s);
        }
        else if (s.ToLower().StartsWith("/settimer"))
        {
            CmdSetTimer(s);
        }
        else if (s.ToLower().StartsWith("/setquestion"))
        {
            CmdSetQuestion(s);
        }
        else if (s.ToLower().StartsWith("/iframesmall"))
        {
            CmdLoadIFrame(s, IFrameMode.Narrow);
        }
        else if (s.ToLower().StartsWith("/iframelarge"))
        {
            CmdLoadIFrame(s, IFrameMode.Wide);
        }
        else if (s.ToLower().StartsWith("/iframeclose"))
        {
            CmdCloseIFrame();
        }
        else if (s.ToLower().StartsWith("/showviz"))
        {
            CmdShowVis();
        }
        else if(s.ToLower().StartsWith("/dm")){
            CmdDirectMessage(s);
        }
        else
        {
            HandlePlayerCommand(s);
        }
    }

    [Command]
    void CmdLogModCommand(string s, User u)
    {
        // The User passed in is the client-supplied one, but the check uses the caller's own
        // stored record. Room -1 with ModOnly keeps the entry out of the normal room chats.
        if (!IsModerator()) { return; }
        // Add to a log the entry they made
        ChatEntry modCommandEntry = new ChatEntry(
            "Mod command received: `" + s + "`", 
            u, 
            -1, 
            MessageClass.ModOnly,
            "");

        GameStateInterface.instance.AddChatEntry(modCommandEntry);
    }

    bool IsModerator()
    {
        // Runs on the server and reads the record stored for the calling connection, so it
        // reflects the type set by CmdSetUser.
        return GameStateInterface.instance.userLookup[connectionToClient.connectionId].userType == UserType.Moderator;
    }

    [Command]
    public void CmdSetTyping(bool isTyping)
    {
        GameStateInterface.instance.UpdateUserTyping(connectionToClient.connectionId, isTyping);
    }

    [Command]
    void CmdRooms()
    {
        GameStateInterface.instance.ListRooms();
    }

    [Command]
    void CmdRoomReadout()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ListRoomViews();
    }

    [Command]
    void CmdGlobalReadout()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ListGlobalViews();
    }

    void PrintStats()
    {
        // Built and shown only on this client through AddLocalChatEntry, never sent. At a
        // deltaTime of 0.016 it shows 62.50 FPS. NetworkTime.rtt is in seconds, so 0.045 shows
        // 45.00ms.
        ChatEntry chatEntry =
            new ChatEntry(
                "STATS: "
                + $"\n-FPS instant: {1.0f / Time.deltaTime:0.00}"
                + $"\n-FPS smoothed: {1.0f / Time.smoothDeltaTime:0.00}"
                + $"\n-PING: {NetworkTime.rtt * 1000:0.00}ms",
                GameStateInterface.instance.systemUser,
                HyperChatController.instance.localUser.room,
                MessageClass.Public,"");
        
        GameStateInterface.instance.AddLocalChatEntry(chatEntry);
    }
    
    [Command]
    void CmdBreakout(string s)
    {
        if (!IsModerator()) { return; }
        try
        {
            // "/breakout 4" passes 4 to Breakout. The catch logs any failure in this block as a
            // conversion error, including failures from Breakout, ListRooms or LoadIFrame.
            int roomNum = int.Parse(s.Split(' ')[1]);
            Debug.Log(string.Format("Converted: {0}",roomNum));
            
            GameStateInterface.instance.Breakout(roomNum);
            GameStateInterface.instance.ListRooms();
            Debug.Log(string.Format("Converted: {0}, Added rooms",roomNum));
            // After the rooms change, the "rooms" view is reopened with the new room count as its
            // argument, the same call CmdShowVis makes.
            GameStateInterface.instance.LoadIFrame("rooms",IFrameMode.Narrow, GameStateInterface.instance.rooms.Count.ToString());
            
        }
        catch
        {
            Debug.Log("Second argument not convertible to int: " + s);
        }
    }

    [Command]
    void CmdEndBreakout()
    {
        if (!IsModerator()) { return; }
       
        // Same refresh order as CmdBreakout: change the rooms, list them, then reload the rooms
        // view with the new count.
        GameStateInterface.instance.EndBreakout();
        GameStateInterface.instance.ListRooms();
        GameStateInterface.instance.LoadIFrame("rooms",IFrameMode.Narrow,GameStateInterface.instance.rooms.Count.ToString());
        
    }
    
    
    [Command]
    void CmdJoinRoom(int roomNum)
    {
        Debug.Log($"Attempting to join: {roomNum}");
        // No moderator check. A move happens only to a room id that already exists; otherwise it
        // is just logged.
        if (GameStateInterface.instance.rooms.Any(o => o.id == roomNum))
        {
            GameStateInterface.instance.UpdateUserRoom(connectionToClient.connectionId, roomNum);
        }
        else
        {
            Debug.Log("Room doesn't yet exist");
        }
    }
    
    [Command]
    void CmdChatAll(string s)
    {
        if (!IsModerator()) { return; }
        try
        {
            // Strips the 9 characters of "/chatall " (8 letters plus the space). Input of exactly
            // "/chatall" is too short, throws, and ends in the catch. The entry is tagged room 0
            // before SendToAllRooms.
            string messageToSend = s.Remove(0,9);
            Debug.Log($"Attempting to send to all: {messageToSend}");
            ChatEntry chatEntry = new ChatEntry(messageToSend,GameStateInterface.instance.userLookup[connectionToClient.connectionId],0, MessageClass.Public,"");
            GameStateInterface.instance.SendToAllRooms(chatEntry);
        }
        catch
        {
            Debug.Log("Not able to join room, or argument not convertible to int: " + s);
        }
    }

    [Command]
    void CmdChatMods()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ChatMods();
    }
    
    [Command]
    void CmdChatOpen()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ChatOpen();
    }
    
    [Command]
    void CmdSummarize(string s)
    {
        if (!IsModerator()) { return; }
        try
        {
            int roomNum = int.Parse(s.Split(' ')[1]);
            Debug.Log($"Attempting to summarize: {roomNum}");
            GameStateInterface.instance.SummarizeRoom(roomNum);
        }
        catch
        {
            Debug.Log("Not able to summarize room, or argument not convertible to int: " + s);
        }
    }

    [Command]
    void CmdSummarizeGlobal(string s)
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.SummarizeGlobal();
    }
    

    [Command]
    void CmdPropagate()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.Propagate();
    }
    
    [Command]
    void CmdNewRound()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.IncrementRound();
    }
    
    [Command]
    void CmdNewTopic()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.IncrementTopic();
    }
    
    [Command]
    void CmdNewSession()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ResetServer();
    }
    
    [Command]
    void CmdClearChat()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.ClearClientHistory();
    }
    
    [Command]
    void CmdMoveUser(string s)
    {
        if (!IsModerator()) { return; }
        try
        {
            // "/move alice 2" gives username "alice" and room 2. A missing word or non-numeric
            // room throws and is logged.
            string[] sSplit = s.Split(' ');
            string username = sSplit[1];
            int roomNum = int.Parse(sSplit[2]);
            Debug.Log($"Attempting to send {username} to room {roomNum}");
            GameStateInterface.instance.MoveUser(username,roomNum);
        }
        catch
        {
            Debug.Log("Not able to summarize room, or argument not convertible to int: " + s);
        }
    }
    
    [Command]
    void CmdSetQuestion(string s)
    {
        if (!IsModerator()) { return; }
        User u = GameStateInterface.instance.userLookup[connectionToClient.connectionId];
        
        // The title is everything after the first space, trimmed. The announcement names the
        // moderator but is sent from systemUser to every room.
        string questionTitle = s.Substring(s.IndexOf(' ')).Trim();
        
        GameStateInterface.instance.ServerSetQuestionTitle(questionTitle);
        
        Debug.Log("Set Question Title: " + questionTitle);
        
        ChatEntry newQuestionEntry = new ChatEntry(
            u.username + " asked: '" + questionTitle + "'",
            GameStateInterface.instance.systemUser,
            0, 
            MessageClass.Public,
            "");
        
        GameStateInterface.instance.SendToAllRooms(newQuestionEntry);
        
    }
    
    [Command]
    void CmdSetTimer(string s)
    {
        if (!IsModerator()) { return; }
        try
        {
            // "/settimer 300" passes 300 seconds. A missing or non-numeric value is logged, and
            // the timer is left unchanged.
            int durationInSeconds = int.Parse(s.Split(' ')[1]);
            Debug.Log($"Attempting to set timer to {durationInSeconds} seconds");
            GameStateInterface.instance.SetTimer(durationInSeconds);
        }
        catch
        {
            Debug.Log("Not able to summarize room, or argument not convertible to int: " + s);
        }
    }

    [Command]
    void CmdLoadIFrame(string s, IFrameMode mode)
    {
        if (!IsModerator()) { return; }
        // The target is the text after the first space, trimmed, and it is passed with an empty
        // third argument. The breakout and visualisation paths pass the room count in that
        // argument instead.
        string link = s.Substring(s.IndexOf(' ')).Trim();
        
        GameStateInterface.instance.LoadIFrame(link, mode,"");
        
        Debug.Log("Loaded Iframe: " + link);
    }

    [Command]
    void CmdCloseIFrame()
    {
        if (!IsModerator()) { return; }
        GameStateInterface.instance.CloseIFrame();
        Debug.Log("Closed Iframe");
    }

    [Command]
    void CmdShowVis()
    { 
        if (!IsModerator()) { return; }
        string link = "rooms";
        
        GameStateInterface.instance.LoadIFrame(link, IFrameMode.Narrow, GameStateInterface.instance.rooms.Count.ToString());
        
        
    }

    [Command]
    void CmdDirectMessage(string s)
    {
        if (!IsModerator()) { return; }
        User u = GameStateInterface.instance.userLookup[connectionToClient.connectionId];
        
        try
        {
            // "/dm bob hello there" gives arguments "bob hello there", recipient "bob", and
            // message "hello there". A command with no message has no second space, so Substring
            // throws and the catch runs.
            string arguments = s.Substring(s.IndexOf(' ')).Trim();
            string recipientUsername = arguments.Substring(0,arguments.IndexOf(' ')).Trim();
            
            string message = arguments.Substring(arguments.IndexOf(' ')).Trim();
            
            GameStateInterface.instance.TrySendDirectMessage(u,recipientUsername, message );
        }
        catch
        {
            // The parse error goes back only to the sending moderator, as a Private entry
            // addressed by their uniqueID with room -1.
            ChatEntry c = new ChatEntry(
                "Arguments to '/dm' not parsable! Maybe the username is spelled wrong (case-sensitive)? \n" +
                " Your message: '" + s + "'",
                GameStateInterface.instance.systemUser,
                -1,
                MessageClass.Private,
                u.uniqueID);
            
            GameStateInterface.instance.AddChatEntry(c);
            Debug.Log("Arguments not parsable! ");
        }
    }

    /// <summary>
    /// No moderator check. Both strings are passed unchanged to SetNewAssociation.
    /// </summary>
    [Command]
    public void CmdAddAssociation(string mainAnswer, string associatedAnswer)
    {
        Debug.Log("Making new association: " + mainAnswer + ", " + associatedAnswer);
        GameStateInterface.instance.SetNewAssociation(mainAnswer,associatedAnswer);
    }
    
    [Command]
    public void CmdRemoveAssociation(string associatedAnswer)
    {
        Debug.Log("Remove Association: " + associatedAnswer);
        GameStateInterface.instance.RemoveAssociation(associatedAnswer);
    }
    
    
    
}
