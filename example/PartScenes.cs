// The engine's part: scenes for the parts the main scene does not hold (load tester, visualizations,
// answer voting, web view demos), with their prefabs, as the Unity editor would hold them. Each part is
// wired while inactive, then activated, as a loaded scene is. Add them to the main scene where they
// need its objects (HyperChatController, GameStateInterface), or build them alone.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

/// <summary>
/// Each public method builds one inactive root, adds and fills its components, then activates it
/// and returns the main component. WebViewDemos is the exception: it builds its objects active from
/// the start.
/// </summary>
public static class PartScenes
{
    /// <summary>
    /// Equals 1 at both keys, so it is a constant multiplier of 1 from 0 to 1000. GroupVisualizer
    /// uses this one instance for both forceCenter_ and forceRepulsion_.
    /// </summary>
    static readonly AnimationCurve flat = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1000, 1));

    /// <summary>
    /// Starts inactive, so the components added next wake only when the caller activates the root.
    /// </summary>
    static GameObject Part(string name)
    {
        GameObject g = MainScene.Make(name);
        g.SetActive(false);
        return g;
    }

    /// <summary>
    /// Each call builds a new agent prefab, so BrainSwarm changing its drag affects only its own
    /// agents.
    /// </summary>
    static GameObject AgentPrefab()
    {
        GameObject p = MainScene.Prefab("Agent");
        p.AddComponent<Image>();
        p.AddComponent<Rigidbody2D>();
        return p;
    }

    /// <summary>
    /// A 400 by 400 rect under parent, used for spawn areas, agent areas and the answer scroll
    /// view.
    /// </summary>
    static RectTransform Area(string name, Transform parent)
    {
        RectTransform area = (RectTransform)MainScene.Make(name, parent).transform;
        area.sizeDelta = new Vector2(400, 400);
        return area;
    }

    /// <summary>
    /// Three points: left (-200, 0), right (200, 0) and top (0, 200). A new list comes back on each
    /// call, so parts never share one.
    /// </summary>
    static List<Vector3> Locations() => new List<Vector3> { new Vector3(-200, 0, 0), new Vector3(200, 0, 0), new Vector3(0, 200, 0) };

    /// <summary>In the main scene, with a user logged in.</summary>
    public static LoadTester LoadTester()
    {
        GameObject g = Part("Load Tester");
        LoadTester tester = g.AddComponent<LoadTester>();
        tester.message = "from the load tester";
        g.SetActive(true);
        return tester;
    }

    /// <summary>In the main scene (the first agent is the local user).</summary>
    public static GroupVisualizer GroupVisualizer(int numBrains)
    {
        GameObject g = Part("Group Visualizer");
        GroupVisualizer vis = g.AddComponent<GroupVisualizer>();
        vis.animator = g.AddComponent<Animator>();
        GroupVisualizerSettings s = vis.settings;
        s.numBrains = numBrains;
        s.locations = Locations();
        s.userColor = Color.yellow;
        s.standardColor = Color.white;
        s.damping = 2;
        s.forceCenter = 2;
        s.forceCenter_ = flat;
        s.forceCenterRadiusScale = 1;
        s.forceRepulsion = -30;
        s.maxRadiusRepulsion = 20;
        s.forceRepulsion_ = flat;
        s.forceRepulsionRadiusScale = 1;
        s.centerMovementRate = 0.1f;
        s.centerMovementMaxDist = 100;
        s.individualMovementRate = 0.5f;
        s.individualDist = 20;
        s.rotationRate = 3;
        s.useMessages = true;
        s.sendTime = 1;
        s.holdTime = 1;
        s.waitTime = 0.5f;
        s.messageScale = 1;
        // A plain Image prefab, used as the message dot when useMessages is true.
        s.messagePrefab = MainScene.Prefab("Message Dot");
        s.messagePrefab.AddComponent<Image>();
        // The spawn area and the agent area are both children of this part's root.
        s.spawnArea = Area("Spawn Area", g.transform);
        s.visualizationArea = Area("Agents", g.transform);
        s.agentPrefab = AgentPrefab();

        GameObject instructions = MainScene.Make("Instructions", g.transform);
        AnimationInstructionController steps = instructions.AddComponent<AnimationInstructionController>();
        steps.animator = instructions.AddComponent<Animator>();
        // Makes three labels: i = 0 gives the object Instruction 0 with text Step 1, and so on up
        // to Instruction 2 with Step 3. Each label's GameObject goes into the instruction
        // controller's list in that order.
        for (int i = 0; i < 3; i++) { steps.instructions.Add(MainScene.Text("Instruction " + i, instructions.transform, "Step " + (i + 1)).gameObject); }
        g.SetActive(true);
        return vis;
    }

    /// <summary>Alone.</summary>
    public static BoidsController Boids(int numBrains)
    {
        GameObject g = Part("Boids");
        BoidsController boids = g.AddComponent<BoidsController>();
        BoidsSettings s = boids.settings;
        s.locations = Locations();
        s.movementSpeed = 1;
        s.forwardContribution = 2;
        s.damping = 1;
        s.centerBias = 20;
        s.maxRotation = 10;
        s.centerForce = 0.5f;
        s.maxCenterForce = 5;
        s.separationRate = 0.5f;
        s.separationRadius = 15;
        s.alignmentRate = 0.1f;
        s.alignmentRadius = 1;
        s.numBrains = numBrains;
        s.spawnArea = Area("Spawn Area", g.transform);
        s.agentPrefab = AgentPrefab();
        g.SetActive(true);
        return boids;
    }

    /// <summary>Alone.</summary>
    public static BrainSwarmController BrainSwarm(int numBrains)
    {
        GameObject g = Part("Brain Swarm");
        BrainSwarmController swarm = g.AddComponent<BrainSwarmController>();
        BrainSwarmSettings s = swarm.settings;
        s.locations = Locations();
        s.forceCenter = 2;
        s.forceRepulsion = -30;
        s.maxRadiusRepulsion = 20;
        s.centerMovementRate = 0.1f;
        s.centerMovementMaxDist = 100;
        s.individualMovementRate = 0.5f;
        s.individualDist = 20;
        s.rotationRate = 3;
        s.numBrains = numBrains;
        s.spawnArea = Area("Spawn Area", g.transform);
        s.agentPrefab = AgentPrefab();
        // Linear drag of 2 on this swarm's own agent prefab.
        s.agentPrefab.GetComponent<Rigidbody2D>().drag = 2;
        g.SetActive(true);
        return swarm;
    }

    /// <summary>In the main scene, with a user logged in.</summary>
    public static LCAController AnswerVoting(int maxNumAnswers, bool singleSelect)
    {
        GameObject g = Part("Answer Voting");
        LCAController lca = g.AddComponent<LCAController>();
        // Leak rate and accumulate rate for answer support; singleSelect and maxNumAnswers come
        // straight from the caller.
        lca.settings.leakRate = 0.6f;
        lca.settings.accumulateRate = 1;
        lca.settings.singleSelect = singleSelect;
        lca.settings.maxNumAnswers = maxNumAnswers;
        // The answers container goes inside the 400 by 400 scroll view, and the input and Add
        // button go under Controls.
        lca.scrollView = Area("Scroll View", g.transform);
        lca.answerContainer = MainScene.Make("Answers", lca.scrollView).transform;
        lca.controlsParent = MainScene.Make("Controls", g.transform);
        lca.inputBox = MainScene.Make("Answer Input", lca.controlsParent.transform).AddComponent<TMP_InputField>();
        Button add = MainScene.Make("Add Answer", lca.controlsParent.transform).AddComponent<Button>();
        // The Add Answer button calls AddAnswer on the LCAController by name.
        add.onClick.AddPersistentListener(lca, "AddAnswer");

        GameObject tile = MainScene.Prefab("Answer Tile");
        AnswerTileController t = tile.AddComponent<AnswerTileController>();
        t.selectedColor = new Color(0.6f, 0.9f, 0.6f);
        t.background = tile.AddComponent<Image>();
        t.answerText = MainScene.Text("Answer Text", tile.transform);
        t.upvotedIndicator = MainScene.Make("Upvoted", tile.transform).AddComponent<Image>();
        t.cumulativeSupportSlider = MainScene.Make("Cumulative Support", tile.transform).AddComponent<Slider>();
        t.incrementalSupportSlider = MainScene.Make("Incremental Support", tile.transform).AddComponent<Slider>();
        GameObject delete = MainScene.Make("Delete", tile.transform);
        t.deleteButton = delete.AddComponent<Button>();
        // The delete button's own Image is also set as its target graphic.
        t.deleteButton.image = delete.AddComponent<Image>();
        t.deleteButton.onClick.AddPersistentListener(t, "Delete");
        // Stored as the tile's controller, not its GameObject, because that is the type
        // answerTilePrefab holds.
        lca.answerTilePrefab = t;
        g.SetActive(true);
        return lca;
    }

    /// <summary>Alone: the "CanvasWebViewPrefab" object and the two demos that log its URL changes.</summary>
    public static CanvasWebViewPrefab WebViewDemos()
    {
        // Built active, unlike the other parts, and returned for the caller to use.
        CanvasWebViewPrefab view = MainScene.Make("CanvasWebViewPrefab").AddComponent<CanvasWebViewPrefab>();
        // Both demo types are looked up by full name in the assembly that holds ChatEntry, so they
        // must be compiled into that same assembly.
        MainScene.Make("Canvas Web View Demo").AddComponent(typeof(ChatEntry).Assembly.GetType("Vuplex.Demos.CanvasWebViewDemo"));
        MainScene.Make("Canvas World Space Demo").AddComponent(typeof(ChatEntry).Assembly.GetType("Vuplex.Demos.CanvasWorldSpaceDemo"));
        return view;
    }
}
