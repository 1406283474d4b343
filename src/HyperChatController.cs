/*
 * Drives the chat screen by polling keys and redrawing from the shared GameStateInterface each
 * frame. Update does nothing until Init registers the user and sets ready. Submitted text goes to
 * the local Player as a moderator command, player command or chat message. RedrawChat refreshes
 * localUser from userLookup and rebuilds the message view only when the visible messages change;
 * the user list, room label, timer and round are set on every call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using System.Linq;
using Mirror;
using UnityEngine.UI;
/// <summary>
/// Main Controller for Messenger UI
/// </summary>
public class HyperChatController : MonoBehaviour
{
    [Header("Variables")]
    public bool ready = false;

    /// <summary>
    /// Assigned in Start, so it stays null until this component's Start has run.
    /// </summary>
    public static HyperChatController instance;
    [NonSerialized]
    public string savedInputMessage;

    [Header("References")]
    public TMP_InputField inputField;
    public TMP_Text roomName;
    public TMP_Text timer;
    public TMP_Text round,topic;
    public Image roomBackground;
    public QuestionBarController questionBar;
    public SentimentVisController sentimentVis;
    public RoomVisualizationController roomVis;
    public TMP_Text roomNumOverlay;

    public Player localPlayer;
    MessageViewController messageViewController;
    UserListController userListController;

    public User userBackup;
    /// <summary>
    /// Refreshed from userLookup by the local player's connection ID in SubmitChat and RedrawChat.
    /// </summary>
    public User localUser;

    void Start() {
        instance = this;
        userListController = GetComponentInChildren<UserListController>();
        messageViewController = GetComponentInChildren<MessageViewController>();
    }
    void Update() {
        if (ready) {
            HandleInput();
            MaybeUpdateDisplay();
        }
    }
    /// <summary>
    /// Receives the user object and registers it with the local player
    /// </summary>
    public void Init(User u,bool firstLogin=false)
    {
        Debug.Log($"{localPlayer}, {u}");
        localPlayer.CmdSetUser(u,firstLogin);
        Debug.Log($"Connection set: {u.username}");
        ready = true;
        userBackup = u;
    }

    private void ToggleSentimentVis() {
        sentimentVis.gameObject.SetActive(!sentimentVis.gameObject.activeSelf);
        RectTransform rect = roomVis.GetComponent<RectTransform>();
        // The room view is 480 tall while the sentiment view shows and 980 while it is hidden.
        rect.sizeDelta = new Vector2(rect.sizeDelta.x, sentimentVis.isActiveAndEnabled ? 480 : 980);
    }

    private void SubmitChat() {
        localUser = GameStateInterface.instance.userLookup[localPlayer.connectionID];
        string mess = inputField.text.Trim();
        // The text is trimmed first, so leading spaces before "/" still make it a command; only
        // moderators reach HandleModCommand.
        if (mess.StartsWith("/") & (localUser.userType == UserType.Moderator)) {
            localPlayer.HandleModCommand(mess);
        } else if (mess.StartsWith("/")) {
            localPlayer.HandlePlayerCommand(mess);
        } else {
            localPlayer.HandleChat(mess);
        }
        ResetChatBox();
    }

    private void ResetChatBox() {
        inputField.text = "";
        inputField.Select();
        inputField.ActivateInputField();
    }

    private void HandleInput() {
        // Shift+Return does not submit.
        if (Input.GetKeyDown(KeyCode.Return) && inputField.text.Length > 0 && !Input.GetKey(KeyCode.LeftShift)) {
            SubmitChat();
        }
        // Right arrow + Left arrow for sentiments
        if (Input.GetKeyDown(KeyCode.LeftArrow) && Input.GetKey(KeyCode.RightArrow) && localUser.userType == UserType.Standard) {
            ToggleSentimentVis();
        }
    }

    private void MaybeUpdateDisplay() {
        // RedrawChat indexes userLookup directly, so it runs only once the local player's
        // connection ID is present.
        if (GameStateInterface.instance != null && localPlayer != null && GameStateInterface.instance.userLookup.Keys.Contains(localPlayer.connectionID)) {
            RedrawChat();
            if (sentimentVis.gameObject.activeInHierarchy) {
                sentimentVis.Redraw();
            }
        } else {
            Debug.Log("GameStateInterface not found");
        }
    }

    public void ToggleChatMods(bool on) {
        if (on && localUser.userType == UserType.Standard) {
            inputField.interactable = false;
            savedInputMessage = inputField.text;
            inputField.text = "Chat is enabled for Moderators only";
        } else if (!inputField.interactable) {
            inputField.interactable = true;
            inputField.text = savedInputMessage;
        }
    }

    public void MaybeLogTyping(string s) {
        bool typing = s.Length > 0;
        // A command is sent only when the state flips: typing "h" sends true, "he" sends nothing,
        // and clearing to "" sends false.
        if (typing != localPlayer.user.isTyping) {
            localPlayer.user.isTyping = typing;
            localPlayer.CmdSetTyping(typing);
        }
    }

    List<ChatEntry> lastDrawnEntries = new List<ChatEntry>();
    private List<ChatEntry> GetEntriesToDraw() {
        List<ChatEntry> listToDraw = GameStateInterface.instance.chatLog.Where(o => GameStateInterface.IsMessageForUser(o, localUser)).ToList();
        // Only the last MAX_MESSAGES_ON_CLIENT entries the local user may see are kept, before the
        // typing line is appended.
        listToDraw = GameStateInterface.GetLastChatEntries(listToDraw, GameStateInterface.MAX_MESSAGES_ON_CLIENT, -1);

        // typing indicator
        int peopleTyping = GameStateInterface.instance.userLookup.Where(o => o.Value.isTyping && o.Value.room == localUser.room && o.Value.uniqueID != localUser.uniqueID).Select(o => o.Value).ToList().Count;
        if (peopleTyping > 0) {
            // 1 gives "1 other person is typing...", 2 gives "2 other people are typing...", and 5
            // gives "3 or more other people are typing...".
            string message = (peopleTyping >= 3 ? "3 or more" : peopleTyping.ToString()) + " other " + (peopleTyping > 1 ? "people are" : "person is") + " typing...";
            // The typing line is posted by an unnamed, fully transparent System user.
            User typingUser = new User("", new Color(0, 0, 0, 0), UserType.System);
            listToDraw.Add(new ChatEntry(message, typingUser, localUser.room, MessageClass.Public));
        }

        return listToDraw;
    }
    public void RedrawChat() {
        localUser = GameStateInterface.instance.userLookup[localPlayer.connectionID];

        List<ChatEntry> entriesToDraw = GetEntriesToDraw();
        // Only message texts are compared, so a change in the typing line also triggers a redraw;
        // a child count that differs from the entry count forces one too.
        bool chatEqual = entriesToDraw.Select(o => o.message).SequenceEqual(lastDrawnEntries.Select(o => o.message));
        if (!chatEqual || messageViewController.content.childCount != entriesToDraw.Count) {
            lastDrawnEntries = entriesToDraw;
            messageViewController.RedrawChat(entriesToDraw);
            // Need to wait for Horizontal Layout Group to regenerate
            messageViewController.redrawNextFrame = true;
        }
        List<User> users = GameStateInterface.instance.GetUserList().Where(o => o.room == localUser.room).ToList();
        userListController.SetUsernames(users, localUser);
        // Room 0 is the global room; any other room shows as "ThinkTank N".
        roomName.text = localUser.room == 0 ? "Global Room" : $"ThinkTank {localUser.room}";
        timer.text = Timer.FormatTimeAsClock(GameStateInterface.instance.secondsLeft);
        if (GameStateInterface.instance.secondsLeft < 10) {
            timer.color = Color.red;
        } else {
            timer.color = Color.black;
        }
        // The stored round is shown one-based.
        round.text = $"Round: {GameStateInterface.instance.round + 1}";
        if (localUser.room == 0) {
            roomBackground.gameObject.SetActive(false);
        } else {
            roomBackground.gameObject.SetActive(true);
            roomNumOverlay.text = localUser.room.ToString();
        }
    }

    public void OnUserConnect(User u) {
        GroupVisualizer.instance.AddAgent(u);
    }

    public void OnUserDisconnect(User u) {
        GroupVisualizer.instance.RemoveAgent(u);
    }

    public void SetNewQuestion(Question q) {
        questionBar.SetNewQuestion(q);
    }
}
