// The engine's part: the main scene and its prefabs as the Unity editor would hold them, built in code.
// Each reference is set by one statement, as the Inspector holds it; scene listeners (buttons, input
// fields) are persistent calls, so clones call their own copies.
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

public partial class MainScene
{
    /// <summary>
    /// References to the components that Build wires up. Several are handed to more than one owner,
    /// such as roomMap to both app and iframe, and questionBar and sentimentPanel to app, so each
    /// of these fields and its holders name the same instance.
    /// </summary>
    public NetworkSettings networkSettings;
    public NewNetworkManager network;
    public ApiInterface api;
    public RoomVisualizationController roomMap;
    public HyperChatController app;
    public MessageViewController messageView;
    public UserListController members;
    public QuestionBarController questionBar;
    public SentimentVisController sentimentPanel;
    /// <summary>
    /// The ScrollRect on the Message Viewer object, beside messageView, which Build adds to the
    /// same GameObject.
    /// </summary>
    public ScrollRect messageViewer;
    public ViewPortScrollController viewport;
    public TitleController title;
    public ConnectingBarController connectingBar;
    public IFrameController iframe;

    /// <summary>
    /// Creates the object and parents it under parent; with no parent it stays at the scene root,
    /// as the NetworkSettings, NetworkManager, ApiInterface and Canvas roots do.
    /// </summary>
    public static GameObject Make(string name, Transform parent = null)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent);
        return g;
    }

    /// <summary>
    /// Every label in the scene comes from here: a new child object carrying a TMP_Text, empty
    /// unless text is given.
    /// </summary>
    public static TMP_Text Text(string name, Transform parent, string text = "")
    {
        TMP_Text t = Make(name, parent).AddComponent<TMP_Text>();
        t.text = text;
        return t;
    }

    /// <summary>
    /// Every prefab here starts from this call; the helpers below then add components to the
    /// returned object and make children under its transform.
    /// </summary>
    public static GameObject Prefab(string name) => Host.MakePrefab(new GameObject(name));

    /// <summary>Builds the scene (inactive while it is wired, then activated as a loaded scene is).</summary>
    public static MainScene Build()
    {
        // Holds the references handed back to callers; the scene objects themselves are created by
        // Make.
        MainScene s = new MainScene();

        GameObject settings = Make("NetworkSettings");
        // Kept inactive until the end of Build, so the components added below do not wake before
        // their fields are set.
        settings.SetActive(false);
        s.networkSettings = settings.AddComponent<NetworkSettings>();
        s.networkSettings.context = NetworkContext.Local;

        GameObject networkObject = Make("NetworkManager");
        networkObject.SetActive(false);
        s.network = networkObject.AddComponent<NewNetworkManager>();
        // Set while the manager's object is still inactive, so the player prefab is in place by
        // the time the manager wakes.
        s.network.playerPrefab = PlayerPrefab();

        GameObject apiObject = Make("ApiInterface");
        apiObject.SetActive(false);
        s.api = apiObject.AddComponent<ApiInterface>();

        GameObject canvas = Make("Canvas");
        // Every UI object below is made under this inactive canvas, so none of them wakes until
        // the canvas is activated at the end.
        canvas.SetActive(false);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920, 1080);

        // The room map, before the IFrameController so that its Start runs first.
        GameObject map = Make("Room Map", canvas.transform);
        ((RectTransform)map.transform).sizeDelta = new Vector2(650, 980);
        s.roomMap = map.AddComponent<RoomVisualizationController>();
        s.roomMap.layoutRadius = 250;
        s.roomMap.propagateTime = 1.5f;
        s.roomMap.propagateOffset = 40;
        s.roomMap.globalRoomSize = 2;
        // Each helper call builds a fresh prefab, so no other part of the scene shares these room
        // and message prefabs.
        s.roomMap.roomObjectPrefab = RoomPrefab();
        s.roomMap.messagePrefab = MessagePrefab();
        // Rooms and the hover box are both children of the map, so they move with it.
        s.roomMap.container = Make("Rooms", map.transform).transform;
        GameObject hover = Make("Hover", map.transform);
        s.roomMap.hoverObject = (RectTransform)hover.transform;
        s.roomMap.hoverTitle = Text("Hover Title", hover.transform);
        s.roomMap.hoverMessage = Text("Hover Message", hover.transform);

        GameObject appObject = Make("App", canvas.transform);
        ((RectTransform)appObject.transform).sizeDelta = new Vector2(1720, 1080);
        s.app = appObject.AddComponent<HyperChatController>();
        // Same RoomVisualizationController instance that iframe.roomVis receives below.
        s.app.roomVis = s.roomMap;
        s.app.roomName = Text("Room Name", appObject.transform);
        s.app.timer = Text("Timer", appObject.transform);
        s.app.round = Text("Round", appObject.transform);
        s.app.topic = Text("Topic", appObject.transform);
        s.app.roomBackground = Make("Room Background", appObject.transform).AddComponent<Image>();
        // Parented to the background image rather than the app, so the number moves with the
        // background.
        s.app.roomNumOverlay = Text("Room Number", s.app.roomBackground.transform);
        s.app.inputField = Make("Chat Input", appObject.transform).AddComponent<TMP_InputField>();
        // The target method is named by string, so renaming MaybeLogTyping on HyperChatController
        // breaks this link without a compile error.
        s.app.inputField.onValueChanged.AddPersistentListener(s.app, "MaybeLogTyping");

        GameObject viewer = Make("Message Viewer", appObject.transform);
        // The ScrollRect and the MessageViewController share one GameObject.
        s.messageViewer = viewer.AddComponent<ScrollRect>();
        s.messageView = viewer.AddComponent<MessageViewController>();
        s.messageView.pad = 20;
        // Hierarchy is Message Viewer, then Viewport, then Content.
        GameObject viewportObject = Make("Viewport", viewer.transform);
        s.viewport = viewportObject.AddComponent<ViewPortScrollController>();
        s.messageView.content = (RectTransform)Make("Content", viewportObject.transform).transform;
        s.messageView.content.sizeDelta = new Vector2(1000, 800);
        // The scroll rect and the message view hold the same Content RectTransform, so the entries
        // the view lays out there are what gets scrolled.
        s.messageViewer.content = s.messageView.content;

        GameObject membersObject = Make("Members", appObject.transform);
        s.members = membersObject.AddComponent<UserListController>();
        s.members.userCounter = Text("Member Count", membersObject.transform);
        s.members.usernameListContainer = Make("Member List", membersObject.transform).transform;
        // A pale yellow for the local user's entry; every other member gets white.
        s.members.yourUserColor = new Color(1f, 0.9f, 0.5f);
        s.members.otherUserColor = Color.white;

        GameObject bar = Make("Question Bar", appObject.transform);
        s.questionBar = bar.AddComponent<QuestionBarController>();
        Animator barAnimator = bar.AddComponent<Animator>();
        // The animator event ShowNewQuestion is paired with the method name ShowUpdatedQuestion on
        // the bar.
        barAnimator.AddEvent("ShowNewQuestion", "ShowUpdatedQuestion");
        // The Question label is made but stored in no field here.
        Text("Question", bar.transform);
        // The app and the scene hold the same QuestionBarController.
        s.app.questionBar = s.questionBar;

        GameObject panel = Make("Sentiment Panel", appObject.transform);
        s.sentimentPanel = panel.AddComponent<SentimentVisController>();
        s.sentimentPanel.content = Make("Readouts", panel.transform).transform;
        s.sentimentPanel.readoutPrefab = ReadoutPrefab();
        // The app and the scene hold the same SentimentVisController.
        s.app.sentimentVis = s.sentimentPanel;

        GameObject titleObject = Make("Title", canvas.transform);
        s.title = titleObject.AddComponent<TitleController>();
        s.title.usernameQuestion = Text("Username Question", titleObject.transform, "What should we call you?");
        s.title.usernameInput = Make("Username Input", titleObject.transform).AddComponent<TMP_InputField>();
        // The title's input and its submit button call OnUpdateUsername and OnSubmitUsername on
        // the TitleController by name.
        s.title.usernameInput.onValueChanged.AddPersistentListener(s.title, "OnUpdateUsername");
        s.title.moderatorCallout = Text("Moderator Callout", titleObject.transform, "Moderator mode");
        s.title.submitButton = Make("Submit", titleObject.transform).AddComponent<Button>();
        s.title.submitButton.onClick.AddPersistentListener(s.title, "OnSubmitUsername");
        // Gives the title screen the network manager and the chat app, the two objects it needs to
        // reach after submit.
        s.title.network = s.network;
        s.title.hyperChat = s.app;

        GameObject connecting = Make("Connecting Bar", canvas.transform);
        s.connectingBar = connecting.AddComponent<ConnectingBarController>();
        // The connecting bar waits 3 seconds between connection attempts.
        s.connectingBar.secondsBetweenConnectionAttempts = 3;
        connecting.AddComponent<Animator>();
        Text("Connection Status", connecting.transform);

        GameObject iframeObject = Make("IFrame", canvas.transform);
        s.iframe = iframeObject.AddComponent<IFrameController>();
        // The web view comes from a prefab rather than a scene object, so the IFrameController
        // holds a template, not a live view.
        s.iframe.viewResource = Prefab("CanvasWebViewPrefab").AddComponent<CanvasWebViewPrefab>();
        s.iframe.roomVis = s.roomMap;
        // The IFrameController gets its own rect and the chat app's rect.
        s.iframe.viewTransform = (RectTransform)iframeObject.transform;
        s.iframe.hyperChatTransform = (RectTransform)appObject.transform;

        // Prefabs that no field references are registered by name, so anything that loads them by
        // name must use exactly these strings.
        Host.AddResource("Chat Entry", ChatEntryPrefab());
        Host.AddResource("Username Entry", UsernameEntryPrefab());
        Host.AddResource("GameStateInterface", GameStatePrefab());
        Host.AddResource("DatabaseAccessor", DatabasePrefab());

        // Activation order is settings, network manager, API, then canvas, so each root's
        // components wake in that order once all references are set.
        settings.SetActive(true);
        networkObject.SetActive(true);
        apiObject.SetActive(true);
        canvas.SetActive(true);
        return s;
    }

    /// <summary>
    /// Mirror requires a NetworkIdentity on the player prefab so the object can be spawned over the
    /// network.
    /// </summary>
    static GameObject PlayerPrefab()
    {
        GameObject p = Prefab("Player");
        p.AddComponent<NetworkIdentity>();
        p.AddComponent<Player>();
        p.AddComponent<Messager>();
        return p;
    }

    static GameObject RoomPrefab()
    {
        GameObject p = Prefab("Room");
        RoomController room = p.AddComponent<RoomController>();
        // The Image on the prefab's root serves as the room icon.
        room.roomIcon = p.AddComponent<Image>();
        room.selectedColor = new Color(0.6f, 0.8f, 1f);
        room.messageDist = 120;
        room.roomName = Text("Room Label", p.transform);
        room.backgroundGroup = Make("Background Group", p.transform).transform;
        // The indicator is a separate prefab held by the room, not a child of it, so the room can
        // make copies of it.
        GameObject indicator = Prefab("Message Indicator");
        indicator.AddComponent<MessageIndicatorController>();
        indicator.AddComponent<Animator>().AddEvent("", "Remove");
        room.messageIndicator = indicator;
        return p;
    }

    /// <summary>
    /// Returns the MessageAnimator rather than the GameObject, because that is the type
    /// roomMap.messagePrefab holds.
    /// </summary>
    static MessageAnimator MessagePrefab()
    {
        GameObject p = Prefab("Message");
        Animator animator = p.AddComponent<Animator>();
        // Two animator events: ready names the method Send and disappear names Destroy.
        animator.AddEvent("ready", "Send");
        animator.AddEvent("disappear", "Destroy");
        return p.AddComponent<MessageAnimator>();
    }

    static GameObject ReadoutPrefab()
    {
        GameObject p = Prefab("Answer Readout");
        AnswerSentimentReadoutController readout = p.AddComponent<AnswerSentimentReadoutController>();
        readout.t_rank = Text("Rank", p.transform);
        readout.t_answer = Text("Answer", p.transform);
        readout.t_scope = Text("Scope", p.transform);
        readout.t_sentiment = Text("Sentiment", p.transform);
        readout.s_scope = Make("Scope Slider", p.transform).AddComponent<Slider>();
        readout.s_sentiment = Make("Sentiment Slider", p.transform).AddComponent<Slider>();
        // The toggle button is kept in no field; only its persistent call to ToggleAssociations
        // ties it to the readout.
        Button toggle = Make("Toggle Associations", p.transform).AddComponent<Button>();
        toggle.onClick.AddPersistentListener(readout, "ToggleAssociations");
        readout.associationPane = Make("Associations", p.transform);
        readout.addAssociationPane = Make("Add Association", p.transform);
        // The input sits under the Add Association pane, so hiding that pane hides the input and
        // its Add button too.
        readout.association_input = Make("Association Input", readout.addAssociationPane.transform).AddComponent<TMP_InputField>();
        Button add = Make("Add", readout.addAssociationPane.transform).AddComponent<Button>();
        add.onClick.AddPersistentListener(readout, "AddAssociation");

        // The Association prefab is held by the readout as its template; its Delete button calls
        // the association's own controller.
        GameObject tag = Prefab("Association");
        AssociationController association = tag.AddComponent<AssociationController>();
        association.answer = Text("Association Answer", tag.transform);
        Button delete = Make("Delete", tag.transform).AddComponent<Button>();
        delete.onClick.AddPersistentListener(association, "Delete");
        readout.associationPrefab = tag;
        return p;
    }

    static GameObject ChatEntryPrefab()
    {
        GameObject p = Prefab("Chat Entry");
        ChatViewController chat = p.AddComponent<ChatViewController>();
        chat.background = p.AddComponent<Image>();
        // ScreenPrinter compares an entry's background colour to this modColor to prefix a chat
        // line with [mod].
        chat.modColor = new Color(1f, 0.95f, 0.7f);
        chat.userImage = Make("User Colour", p.transform).AddComponent<Image>();
        chat.text = Make("Text", p.transform).AddComponent<TMP_InputField>();
        // textRect and inputFieldRect are both the text field's RectTransform.
        chat.textRect = (RectTransform)chat.text.transform;
        chat.inputFieldRect = (RectTransform)chat.text.transform;
        return p;
    }

    /// <summary>
    /// No controller on this prefab, only a background Image and a Member label.
    /// </summary>
    static GameObject UsernameEntryPrefab()
    {
        GameObject p = Prefab("Username Entry");
        p.AddComponent<Image>();
        Text("Member", p.transform);
        return p;
    }

    static GameObject GameStatePrefab()
    {
        GameObject p = Prefab("GameStateInterface");
        p.AddComponent<NetworkIdentity>();
        // The game state object carries a NetworkIdentity and keeps its own observer colour.
        p.AddComponent<GameStateInterface>().observerColor = new Color(0.55f, 0.6f, 0.7f);
        return p;
    }

    static GameObject DatabasePrefab()
    {
        GameObject p = Prefab("DatabaseAccessor");
        p.AddComponent<NetworkIdentity>();
        // The database accessor checks in every 15 seconds.
        p.AddComponent<DatabaseAccessor>().secondsToCheckIn = 15;
        return p;
    }
}
