// Moderator commands, room map, side panel and question bar.
using System.Linq;
using UnityEngine;
using Vuplex.WebView;
using Xunit;

public class ModTests
{
    /// <summary>
    /// Collects the room id of every history entry whose text matches exactly, sorted ascending. A
    /// message posted once into each room therefore comes back as one id per room, and a duplicate
    /// shows up as a repeated id.
    /// </summary>
    static int[] RoomsHolding(string message) => Scene.State.chatLogHistory.Where(c => c.message == message).Select(c => c.room).OrderBy(r => r).ToArray();

    [Fact]
    public void BreakoutJoinMoveAndEndBreakout()
    {
        // Alice is a moderator by default. The asserts read the local user at key 0 and the two
        // remote users at keys 1 and 2.
        MainScene scene = Scene.Start("alice");
        Scene.Remote("bob");
        Scene.Remote("carol");

        // After "/breakout 2" the room list is expected to hold 0, -1, 1 and 2 in that order, plus
        // a user keyed -1002. The two standard users land one per breakout room in either order,
        // so their rooms are sorted before comparing.
        scene.Say("/breakout 2");
        Assert.Equal(new[] { 0, -1, 1, 2 }, Scene.State.rooms.Select(r => r.id));
        Assert.Equal("Observer 2", Scene.State.userLookup[-1002].username);
        Assert.Equal(new[] { 1, 2 }, new[] { Scene.State.userLookup[1].room, Scene.State.userLookup[2].room }.OrderBy(r => r));
        Assert.True(scene.roomMap.gameObject.activeInHierarchy);
        // Only the breakout rooms get map objects; rooms 0 and -1 are not drawn.
        Assert.Equal(new[] { 1, 2 }, scene.roomMap.roomObjects.Select(r => r.r.id));

        // "/join" moves the sender itself, while "/move" takes a username and a room id; after
        // joining, the header shows that room's name.
        scene.Say("/join 1");
        scene.Say("/move bob 2");
        Assert.Equal(1, Scene.State.userLookup[0].room);
        Assert.Equal(2, Scene.State.userLookup[1].room);
        Assert.Equal("ThinkTank 1", scene.app.roomName.text);

        // Ending breakout is expected to drop rooms 1 and 2, send every non-system user back to
        // room 0, and remove the user keyed -1001.
        scene.Say("/endbreakout");
        Assert.Equal(new[] { 0, -1 }, Scene.State.rooms.Select(r => r.id));
        Assert.All(Scene.State.userLookup.Values.Where(u => u.userType != UserType.System), u => Assert.Equal(0, u.room));
        Assert.False(Scene.State.userLookup.ContainsKey(-1001));
        // A message addressed to room 2 after that room is gone must still reach history exactly
        // once. Assert.Single catches both a dropped and a doubled entry, and the 0.3 s run gives
        // the async add time to finish.
        Scene.State.AddChatEntryAsync(new ChatEntry("late from room 2", Scene.State.systemUser, 2));
        MainScene.Run(0.3f);
        Assert.Single(Scene.State.chatLogHistory, c => c.message == "late from room 2");

        // A count that does not parse must leave the room list as it was.
        scene.Say("/breakout x");
        Assert.Equal(new[] { 0, -1 }, Scene.State.rooms.Select(r => r.id));
    }

    [Fact]
    public void AStandardUserJoinsARoomByClickingTheMap()
    {
        // Bob logs in as a standard user while a remote moderator opens the breakout rooms. The
        // local map only has them after the 0.3 s run.
        MainScene scene = Scene.Start("bob", moderator: false);
        Player mod = Scene.Remote("mia", UserType.Moderator);
        mod.HandleModCommand("/breakout 2");
        MainScene.Run(0.3f);

        // Picks a breakout room (positive id) other than bob's current one, so the click has to
        // move him. The press is delivered with SendMessage, as a mouse click would deliver it.
        RoomController target = scene.roomMap.roomObjects.First(r => r.r.id != Scene.State.userLookup[0].room && r.r.id > 0);
        target.gameObject.SendMessage("OnMouseDown");
        MainScene.Run(0.3f);
        Assert.Equal(target.r.id, Scene.State.userLookup[0].room);
    }

    [Fact]
    public void ChatAllAndDirectMessages()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/breakout 2");
        scene.Say("/chatall hello everyone");
        // "/chatall" is expected to post one copy into rooms 0, 1 and 2, but none into room -1.
        Assert.Equal(new[] { 0, 1, 2 }, RoomsHolding("hello everyone"));

        // Carol (key 1) sends the DM while dave (key 2) is present. The check below confirms dave
        // is not a recipient of it.
        Player carol = Scene.Remote("carol", UserType.Moderator);
        Scene.Remote("dave");
        carol.HandleModCommand("/dm alice just for you");
        MainScene.Run(0.3f);
        Assert.Contains("carol (Private Message to alice): just for you", scene.ChatLines());
        Assert.False(GameStateInterface.IsMessageForUser(Scene.State.chatLogHistory.Last(c => c.message == "just for you"), Scene.State.userLookup[2]));

        // "/dm" with no arguments must be answered by a private system message to the sender, not
        // by a failure.
        scene.Say("/dm");
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System (Private Message to alice): Arguments to '/dm' not parsable!"));
    }

    [Fact]
    public void ChatModsLocksStandardUsersUntilChatOpen()
    {
        MainScene scene = Scene.Start("bob", moderator: false);
        Player mod = Scene.Remote("mia", UserType.Moderator);
        mod.HandleModCommand("/chatmods");
        MainScene.Run(0.3f);
        // While chat is limited to moderators, the input field is disabled and shows the notice.
        // Calling HandleChat directly skips the field and must still be refused.
        Assert.False(scene.app.inputField.interactable);
        Assert.Equal("Chat is enabled for Moderators only", scene.app.inputField.text);
        scene.app.localPlayer.HandleChat("let me talk");
        Assert.DoesNotContain(Scene.State.chatLogHistory, c => c.message == "let me talk");

        // After "/chatopen" the same standard user's typed line reaches the chat.
        mod.HandleModCommand("/chatopen");
        MainScene.Run(0.3f);
        Assert.True(scene.app.inputField.interactable);
        scene.Say("now I can");
        Assert.Contains("bob: now I can", scene.ChatLines());
    }

    [Fact]
    public void ClearChatEmptiesTheChatViews()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("hello");
        scene.Say("/clearchat");
        MainScene.Run(0.3f);
        // Both the stored chat log and the drawn chat lines must be empty after the run.
        Assert.Empty(Scene.State.chatLog);
        Assert.Empty(scene.ChatLines());
    }

    [Fact]
    public void SessionFlowCommands()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/breakout 2");
        // Topic is read first because "/setquestion" is expected to raise it by one. The question
        // is also expected to be posted into each room and to bring the question history to two
        // entries.
        int topic = Scene.State.topic;
        scene.Say("/setquestion What is the best pizza topping?");
        Assert.Equal("What is the best pizza topping?", scene.questionBar.GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Equal(new[] { 0, 1, 2 }, RoomsHolding("alice asked: 'What is the best pizza topping?'"));
        Assert.Equal(topic + 1, Scene.State.topic);
        Assert.Equal(2, Scene.State.questionHistory.Count);

        // Rounds go 1 to 2. "/multi" runs each following command in turn, so two more rounds give
        // 4. "/newtopic" then resets the round to 0 and brings the topic to two above the starting
        // value.
        scene.Say("/newround");
        Assert.Equal("Round: 2", scene.app.round.text);
        scene.Say("/multi /newround /newround");
        Assert.Equal("Round: 4", scene.app.round.text);
        scene.Say("/newtopic");
        Assert.Equal((topic + 2, 0), (Scene.State.topic, Scene.State.round));
        scene.Say("/settimer 30");
        // The range allows for the game time that passes during Say's 0.3 s run before the value
        // is read.
        Assert.InRange(Scene.State.secondsLeft, 28, 30);

        scene.Say("/rooms");
        scene.Say("/roomviews");
        scene.Say("/globalviews");
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System: ROOMS LIST:"));
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System: ROOM VIEWS:"));
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System: GLOBAL VIEWS:"));

        // A new session is expected to restore the welcome text, drop the breakout rooms, and
        // remove the earlier "asked" lines from history.
        scene.Say("/newsession");
        Assert.StartsWith("Welcome to ", scene.questionBar.GetComponentInChildren<TMPro.TMP_Text>().text);
        Assert.Equal(new[] { 0, -1 }, Scene.State.rooms.Select(r => r.id));
        Assert.DoesNotContain(Scene.State.chatLogHistory, c => c.message.StartsWith("alice asked"));

        scene.Say("/setquestion Kept question");
        // Bob is a standard user, so his "/newsession" must have no effect and the question must
        // stay.
        Scene.Remote("bob").HandleModCommand("/newsession");
        MainScene.Run(0.3f);
        Assert.Equal("Kept question", Scene.State.question.text);
    }

    [Fact]
    public void SidePanelLoadsResizesClosesAndShowsTheMap()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/iframesmall https://example.org/a");
        CanvasWebViewPrefab view = scene.iframe.GetComponentInChildren<CanvasWebViewPrefab>();
        Assert.Equal("https://example.org/a", view.WebView.Url);
        // The panel width and the chat width add up to 1720 in every state: small 650 + 1070,
        // large 950 + 770, closed 0 + 1720.
        Assert.Equal((650f, 1070f), (scene.iframe.viewTransform.sizeDelta.x, scene.iframe.hyperChatTransform.sizeDelta.x));

        scene.Say("/iframelarge https://example.org/b");
        Assert.Equal("https://example.org/b", view.WebView.Url);
        Assert.Equal((950f, 770f), (scene.iframe.viewTransform.sizeDelta.x, scene.iframe.hyperChatTransform.sizeDelta.x));

        scene.Say("/iframeclose");
        // Unity's == reports a destroyed component as null, so this checks that the web view was
        // destroyed on close. Reopening must therefore build a new one.
        Assert.True(view == null);
        Assert.Equal((0f, 1720f), (scene.iframe.viewTransform.sizeDelta.x, scene.iframe.hyperChatTransform.sizeDelta.x));

        scene.Say("/iframesmall https://example.org/c");
        CanvasWebViewPrefab reopened = scene.iframe.GetComponentInChildren<CanvasWebViewPrefab>();
        Assert.Equal("https://example.org/c", reopened.WebView.Url);

        scene.Say("/showviz");
        Assert.True(scene.roomMap.gameObject.activeInHierarchy);
    }

    [Fact]
    public void RoomMapLaysOutRoomsMarksMessagesShowsHoverAndFliesMessages()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/breakout 3");
        foreach (RoomController r in scene.roomMap.roomObjects)
        {
            // Each map object is expected at layoutRadius from the map centre, compared to two
            // decimal places.
            Assert.Equal(scene.roomMap.layoutRadius, r.transform.localPosition.magnitude, 2);
        }

        RoomController room2 = scene.roomMap.roomObjects.First(r => r.r.id == 2);
        // The count is taken before sending, so children already present don't matter; one entry
        // into room 2 must add exactly one child.
        int before = room2.backgroundGroup.childCount;
        scene.app.localPlayer.CmdSendChatEntry(new ChatEntry("in two", Scene.State.userLookup[0], 2));
        Assert.Equal(before + 1, room2.backgroundGroup.childCount);

        MainScene.Run(0.1f);
        room2.gameObject.SendMessage("OnMouseOver");
        Assert.True(scene.roomMap.hoverObject.gameObject.activeSelf);
        Assert.Equal("1 Users\n2 Messages", scene.roomMap.hoverMessage.text);

        // The end point is read before running, because the animator is destroyed by the time of
        // the last check. After 1 s it must be more than one unit from its start, and 2.5 s after
        // launch it must be gone.
        scene.roomMap.PropagateMessage(1, 2);
        MessageAnimator flying = scene.roomMap.GetComponentInChildren<MessageAnimator>();
        Vector2 end = flying.endLoc;
        MainScene.Run(1.0f);
        Assert.True(((Vector2)flying.transform.position - flying.startLoc).magnitude > 1);
        MainScene.Run(1.5f);
        Assert.True(flying == null);
        Assert.NotEqual(Vector2.zero, end);
    }

    [Fact]
    public void RandomPropagationDrawsRoomIds()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/breakout 2");
        // With propagation certain, one second with two breakout rooms is expected to produce
        // exactly 10 flying messages.
        scene.roomMap.propagateProb = 1;
        MainScene.Run(1.0f);
        Assert.Equal(10, scene.roomMap.GetComponentsInChildren<MessageAnimator>().Length);

        // Standard error is captured while breakout ends and a propagation is then logged between
        // rooms that no longer exist. The test requires an empty map and no exception text in that
        // output.
        string log = Scene.Logged(written =>
        {
            scene.Say("/endbreakout");
            Scene.State.RpcLogPropagation(1, 2);
        });
        Assert.Empty(scene.roomMap.roomObjects);
        Assert.DoesNotContain("Exception", log);
    }
}
