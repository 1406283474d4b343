// Load tester, visualizations, answer voting, web view demos, scroll forwarding.
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class PartTests
{
    /// <summary>
    /// Average distance of each child of the area from target(i). Child i is paired with entry i of
    /// a parallel list such as agentAnswers, so the list needs at least as many entries as the area
    /// has children. An empty area makes Average throw.
    /// </summary>
    static float MeanDistance(Transform area, System.Func<int, Vector3> target) =>
        Enumerable.Range(0, area.childCount).Average(i => (area.GetChild(i).localPosition - target(i)).magnitude);

    /// <summary>
    /// Snapshot of the children's local positions, for comparing before and after a run.
    /// </summary>
    static Vector3[] Positions(Transform area) => Enumerable.Range(0, area.childCount).Select(i => area.GetChild(i).localPosition).ToArray();

    [Fact]
    public void LoadTesterFloodsTheChat()
    {
        MainScene scene = Scene.Start("alice");
        LoadTester tester = PartScenes.LoadTester();
        // A nonzero chance to end is set before running; after one second the tester must have
        // submitted messages, the first of them numbered 0.
        tester.likelihoodToEnd = 0.2f;
        MainScene.Run(1f);
        Assert.True(tester.numMessagesSubmitted > 0);
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("Load Tester + : This is a test: 0 from the load tester"));
    }

    [Fact]
    public void GroupVisualizerSwarmsGathersSendsMessagesAndFollowsConnections()
    {
        MainScene scene = Scene.Start("alice");
        GroupVisualizer vis = PartScenes.GroupVisualizer(5);
        Transform area = vis.settings.visualizationArea;
        // Setting init spawns one child per agent: five here. The first child is coloured yellow,
        // and every agent must move during the next second.
        vis.init = true;
        MainScene.Run(0.2f);
        Assert.Equal(5, area.childCount);
        Assert.Equal(Color.yellow, area.GetChild(0).GetComponent<UnityEngine.UI.Image>().color);
        Assert.Equal("Initialize", vis.animator.state);
        Vector3[] before = Positions(area);
        MainScene.Run(1f);
        Assert.All(Positions(area).Zip(before), p => Assert.NotEqual(p.First, p.Second));

        // The spread is measured to each agent's own assigned location. Breakout must at least
        // halve it within 8 s and send three messages, the first ending at location 1.
        float spread = MeanDistance(area, i => vis.settings.locations[vis.agentAnswers[i]]);
        vis.breakout = true;
        MainScene.Run(8f);
        Assert.True(MeanDistance(area, i => vis.settings.locations[vis.agentAnswers[i]]) < spread / 2);
        Assert.Equal(3, vis.messages.Count);
        Assert.Equal((Vector2)vis.settings.locations[1], vis.messages[0].endLoc);

        // Two connects grow the area from 5 to 7 children. The test takes bob's agent to be index
        // 5, saves the other answers in order, and expects exactly those to remain after bob
        // leaves. Setting init again rebuilds five agents.
        User bob = new User("bob", Color.white, UserType.Standard), carol = new User("carol", Color.white, UserType.Standard);
        bob.AssignUniqueID();
        carol.AssignUniqueID();
        Scene.State.RpcOnUserConnect(bob);
        Scene.State.RpcOnUserConnect(carol);
        Assert.Equal(7, area.childCount);
        int[] answersLeft = vis.agentAnswers.Where((a, i) => i != 5).ToArray();
        Scene.State.RpcOnUserDisconnect(bob);
        MainScene.Run(0.1f);
        Assert.Equal(6, area.childCount);
        Assert.Equal(answersLeft, vis.agentAnswers);
        vis.init = true;
        MainScene.Run(0.1f);
        Assert.Equal(5, vis.agentAnswers.Count);

        vis.TriggerInstructionAnimation(1);
        AnimationInstructionController steps = vis.GetComponentInChildren<AnimationInstructionController>();
        // Instruction 1 is the only one of the three shown, and the "Show Instructions" trigger is
        // fired.
        Assert.Equal(new[] { false, true, false }, steps.instructions.Select(g => g.activeSelf));
        Assert.Contains("Show Instructions", steps.animator.triggers);
    }

    [Fact]
    public void BoidsKeepMovingTurnToTheirHeadingAndSeekLocationsInBreakout()
    {
        Host.Reset();
        BoidsController boids = PartScenes.Boids(6);
        Transform area = boids.settings.spawnArea;
        // The swarm runs 3 s first, then every agent must cover more than one unit in 0.5 s. More
        // than half must head within 60 degrees of their velocity, since a dot product above 0.5
        // means an angle under 60 degrees for unit vectors.
        MainScene.Run(3f);
        Vector3[] before = Positions(area);
        MainScene.Run(0.5f);
        Assert.All(Positions(area).Zip(before), p => Assert.True((p.First - p.Second).magnitude > 1));
        Rigidbody2D[] agents = area.GetComponentsInChildren<Rigidbody2D>();
        Assert.True(agents.Count(rb => Vector2Dot(rb.transform.up, rb.velocity.normalized) > 0.5f) > agents.Length / 2);

        boids.settings.breakout = true;
        float spread = MeanDistance(area, i => boids.settings.locations[boids.agentAnswers[i]]);
        MainScene.Run(10f);
        Assert.True(MeanDistance(area, i => boids.settings.locations[boids.agentAnswers[i]]) < spread);

        // randomizeLocations acts once: it is expected to be cleared by the next frame, with the
        // agent count unchanged.
        boids.settings.randomizeLocations = true;
        MainScene.Run(0.1f);
        Assert.False(boids.settings.randomizeLocations);
        Assert.Equal(6, boids.agentAnswers.Count);
    }

    /// <summary>
    /// Dot product written out for two 2D vectors; transform.up converts implicitly, dropping z.
    /// </summary>
    static float Vector2Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;

    [Fact]
    public void BrainSwarmGathersAroundTheCentreOrItsLocations()
    {
        Host.Reset();
        BrainSwarmController swarm = PartScenes.BrainSwarm(6);
        Transform area = swarm.settings.spawnArea;
        MainScene.Run(0.1f);
        // (50, 50, 0) is used as the swarm's centre. Mean distance to it must shrink over 8 s, and
        // in breakout the mean distance to the assigned locations must fall below 60.
        float start = MeanDistance(area, i => new Vector3(50, 50, 0));
        MainScene.Run(8f);
        Assert.True(MeanDistance(area, i => new Vector3(50, 50, 0)) < start);

        swarm.settings.breakout = true;
        MainScene.Run(8f);
        Assert.True(MeanDistance(area, i => swarm.settings.locations[swarm.agentAnswers[i]]) < 60);
    }

    [Fact]
    public void AnswerVotingMakesTilesSelectsAccumulatesAndDeletes()
    {
        MainScene scene = Scene.Start("alice");
        // The capacity is two answers, so the third add is refused and the input box shows the
        // refusal text.
        LCAController lca = PartScenes.AnswerVoting(2, singleSelect: true);
        Assert.False(lca.controlsParent.activeSelf);
        lca.controlsParent.SetActive(true);
        UnityEngine.UI.Button add = lca.controlsParent.GetComponentInChildren<UnityEngine.UI.Button>();
        foreach (string answer in new[] { "pizza", "pasta", "salad" })
        {
            lca.inputBox.text = answer;
            add.OnPointerClick(null);
            MainScene.Run(0.1f);
        }
        Assert.Equal(new[] { "pizza", "pasta" }, lca.answers.Select(t => t.answerText.text));
        Assert.Equal("Too many answers! Delete one to continue", lca.inputBox.text);

        AnswerTileController pizza = lca.answers[0], pasta = lca.answers[1];
        // With single select on, clicking pasta and then pizza must leave only pizza selected, and
        // pasta must gain no incremental support.
        pasta.gameObject.SendMessage("OnMouseDown");
        pizza.gameObject.SendMessage("OnMouseDown");
        Assert.Equal((true, false), (pizza.selected, pasta.selected));
        MainScene.Run(1f);
        Assert.True(pizza.cumulativeSupportSlider.value > 0.5f);
        Assert.Equal(0f, pasta.answer.incrementalSupport);
        // Ten seconds in 0.05 s frames. The support must reach at least 1.6 and stay at or below
        // accumulateRate divided by leakRate from the settings.
        MainScene.Run(10f, 0.05f);
        Assert.InRange(pizza.answer.cumulativeSupport, 1.6f, lca.settings.accumulateRate / lca.settings.leakRate);

        // The delete button is enabled by hand before the click. Afterwards the tile is destroyed,
        // so Unity's == reports it as null.
        pasta.deleteButton.enabled = true;
        pasta.deleteButton.OnPointerClick(null);
        MainScene.Run(0.1f);
        Assert.Equal(new[] { "pizza" }, lca.answers.Select(t => t.answerText.text));
        Assert.True(pasta == null);
    }

    [Fact]
    public void WebViewDemosLogUrlChanges()
    {
        Host.Reset();
        Vuplex.WebView.CanvasWebViewPrefab view = PartScenes.WebViewDemos();
        string log = Scene.Logged(written =>
        {
            MainScene.Run(0.2f);
            view.WebView.LoadUrl("https://example.org/page");
        });
        Assert.Contains("[CanvasWebViewDemo] URL changed: https://example.org/page", log);
        Assert.Contains("[CanvasWorldSpaceDemo] URL changed: https://example.org/page", log);
    }

    [Fact]
    public void ScrollingOverTheViewportScrollsTheMessageViewer()
    {
        MainScene scene = Scene.Start("alice");
        Vector3 before = scene.messageViewer.content.localPosition;
        // A scroll of 3 over the viewport must lower the message viewer's content by exactly 3.
        scene.viewport.OnScroll(new PointerEventData { scrollDelta = new Vector2(0, 3) });
        Assert.Equal(before.y - 3, scene.messageViewer.content.localPosition.y);
    }
}
