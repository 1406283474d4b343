// The analysis service, the sentiment panel, answer associations and the simulation.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

public class SentimentTests
{
    static int FreePort()
    {
        // Port 0 lets the system pick a free loopback port. It is read from the bound endpoint and
        // the listener is closed again, leaving the port for the caller.
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    // Runs frames (and real time, for the HTTP request) until the condition holds.
    static void RunUntil(System.Func<bool> done)
    {
        // Gives up after 300 tries (6 s of game time and at least 3 s of real time) without
        // failing. The asserts that follow report a condition that never held.
        for (int i = 0; i < 300 && !done(); i++) { Host.Frame(0.02f); Thread.Sleep(10); }
    }

    [Fact]
    public void ChatIsPostedAndThePanelRanksTheAnswers()
    {
        using AnalysisService.Service service = new AnalysisService.Service(FreePort());
        // The service is started and ApiInterface.ip pointed at it before the scene starts.
        service.Start();
        ApiInterface.ip = "http://127.0.0.1:" + service.Port;
        MainScene scene = Scene.Start("alice");
        Player bob = Scene.Remote("bob");
        scene.Say("/setquestion What is the best pizza topping?");
        scene.Say("pepperoni is the best");
        bob.CmdSendChatEntry(new ChatEntry("i love pineapple", Scene.State.userLookup[1]));
        bob.CmdSendChatEntry(new ChatEntry("pineapple is great", Scene.State.userLookup[1]));

        RunUntil(() => scene.sentimentPanel.readouts.Count == 2);
        Dictionary<string, Dictionary<string, float>> scores = Scene.State.APILog.Last().receivedData;
        // The received scores are keyed by display name, with the moderator shown as "alice
        // (mod)". Each user is scored 2 for their answer.
        Assert.Equal(2f, scores["alice (mod)"]["pepperoni"]);
        Assert.Equal(2f, scores["bob"]["pineapple"]);
        Assert.Equal(2, Scene.State.rooms[0].SentimentTracker().Count);
        Assert.Equal(new[] { "pepperoni", "pineapple" }, scene.sentimentPanel.readouts.Select(r => r.answer).OrderBy(a => a));
        AnswerSentimentReadoutController top = scene.sentimentPanel.readouts.First(r => r.t_rank.text == "1)");
        // The top-ranked readout is expected to show a scope of "50%" and a sentiment of "1.00".
        Assert.Equal("50%", top.t_scope.text);
        Assert.Equal("1.00", top.t_sentiment.text);
    }

    [Fact]
    public void ASingleLineIsPostedAfterFifteenSecondsAndAFailedPostIsLogged()
    {
        // A freshly freed port with nothing listening, so the post cannot connect.
        ApiInterface.ip = "http://127.0.0.1:" + FreePort();
        MainScene scene = Scene.Start("alice");
        string log = Scene.Logged(written =>
        {
            scene.Say("anchovies are bad");
            // 16 s takes the single line past the fifteen-second mark. RunUntil then waits in real
            // time for the error line to appear in the captured output.
            MainScene.Run(16f);
            RunUntil(() => written.ToString().Contains("metadata: Error: Cannot connect to destination host"));
        });

        Assert.Contains("metadata: Error: Cannot connect to destination host", log);
        // A failed post must not stop the chat: a later line still appears.
        scene.Say("still chatting");
        Assert.Contains("alice: still chatting", scene.ChatLines());
    }

    [Fact]
    public void StandardUsersHideAndShowThePanelWithTheArrowChord()
    {
        MainScene scene = Scene.Start("bob", moderator: false);
        // For a standard user the chord hides the panel and the room map takes a height of 980; a
        // second chord shows the panel again. A moderator's panel stays visible after the chord.
        scene.Say("[LeftArrow+RightArrow]");
        Assert.False(scene.sentimentPanel.gameObject.activeSelf);
        Assert.Equal(980, scene.roomMap.GetComponent<RectTransform>().sizeDelta.y);
        scene.Say("[LeftArrow+RightArrow]");
        Assert.True(scene.sentimentPanel.gameObject.activeSelf);

        scene = Scene.Start("alice");
        scene.Say("[LeftArrow+RightArrow]");
        Assert.True(scene.sentimentPanel.gameObject.activeSelf);
    }

    [Fact]
    public void AssociationsPoolAnAnswerUnderAnotherAndAreRemovedByTheirTag()
    {
        MainScene scene = Scene.Start("alice");
        Scene.Remote("bob");
        // Scores are keyed by display name, and the trailing 0 is the room the batch goes to,
        // which is room 0 here.
        Scene.State.LogBatchUserSentiment(new Dictionary<string, Dictionary<string, float>>
        {
            ["alice (mod)"] = new Dictionary<string, float> { ["pepperoni"] = 2f },
            ["bob"] = new Dictionary<string, float> { ["salami"] = 1f },
        }, 0);
        MainScene.Run(0.2f);
        AnswerSentimentReadoutController pepperoni = scene.sentimentPanel.readouts.First(r => r.answer == "pepperoni");

        pepperoni.association_input.text = "salami";
        pepperoni.addAssociationPane.GetComponentInChildren<UnityEngine.UI.Button>().OnPointerClick(null);
        // Adding salami under pepperoni leaves a single readout. Room 0's pepperoni becomes (2 +
        // 1) / 2 = 1.5 across the two users.
        MainScene.Run(2.2f);
        AssociationController tag = pepperoni.associationPane.GetComponentInChildren<AssociationController>();
        Assert.Equal("salami", tag.answer.text);
        Assert.Equal(new[] { "pepperoni" }, scene.sentimentPanel.readouts.Select(r => r.answer));
        Assert.Equal(1.5f, Scene.State.rooms[0].RoomSentiment()["pepperoni"], 3);

        // Clicking the tag's button removes the association and its tag, and salami gets its own
        // readout again.
        tag.GetComponentInChildren<UnityEngine.UI.Button>().OnPointerClick(null);
        MainScene.Run(2.2f);
        Assert.False(Scene.State.answerAssociations.ContainsKey("salami"));
        Assert.Null(pepperoni.associationPane.GetComponentInChildren<AssociationController>());
        Assert.Contains(scene.sentimentPanel.readouts, r => r.answer == "salami");

        UnityEngine.UI.Button toggle = pepperoni.GetComponentsInChildren<UnityEngine.UI.Button>().First(b => b.name == "Toggle Associations");
        // The toggle hides both association panes together and a second click shows both again.
        toggle.OnPointerClick(null);
        Assert.False(pepperoni.associationPane.activeSelf || pepperoni.addAssociationPane.activeSelf);
        toggle.OnPointerClick(null);
        Assert.True(pepperoni.associationPane.activeSelf && pepperoni.addAssociationPane.activeSelf);
    }

    [Fact]
    public void SimulatedUsersSentimentsRedrawThePanel()
    {
        MainScene scene = Scene.Start("alice");
        SimulateRoomInterface sim = MainScene.Make("Simulation").AddComponent<SimulateRoomInterface>();
        sim.rooms = Scene.State.rooms;
        sim.answers = new List<string> { "pizza", "pasta" };
        // With probAnswer at 1, each of the six simulated users is expected to end up with a
        // tracker. Both answers must reach the panel, and redraw is cleared once it has run.
        sim.probAnswer = 1;
        sim.numUsers = 6;
        sim.target = scene.sentimentPanel;
        sim.redraw = true;
        MainScene.Run(2.2f);

        Assert.False(sim.redraw);
        Assert.Equal(6, Scene.State.rooms.Sum(r => r.SentimentTracker().Count));
        Assert.Equal(new[] { "pasta", "pizza" }, scene.sentimentPanel.readouts.Select(r => r.answer).OrderBy(a => a));
    }
}
