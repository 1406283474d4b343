// Server start, connect and reconnect, log in, chat, typing, player commands, network messages.
using System.Collections.Generic;
using System.Linq;
using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void ServerStartsWithTheTwoRoomsAndEachConnectionGetsAUser()
    {
        // Host starts with a logged-in local user named alice; the returned scene reads the host's
        // own UI.
        MainScene scene = Scene.Start("alice");

        // Exactly two rooms exist at start, in the order 0 then -1.
        Assert.Equal(new[] { 0, -1 }, Scene.State.rooms.Select(r => r.id));
        Assert.StartsWith("Welcome to ", Scene.State.question.text);
        Assert.StartsWith("System: Welcome to ", scene.ChatLines()[0]);
        // The host's own player holds connection 0, so the first remote player, bob, is keyed as 1
        // in userLookup.
        Assert.Equal(0, scene.app.localPlayer.connectionID);
        scene.Say("/rooms");
        // Clearing after "/rooms" leaves only the entries caused by bob's connection, so the
        // Public check below covers just those.
        Scene.State.chatLog.Clear();
        Player bob = Scene.Remote("bob");
        Assert.Equal("bob", Scene.State.userLookup[1].username);
        Assert.NotEmpty(Scene.State.chatLog);
        Assert.All(Scene.State.chatLog, c => Assert.Equal(MessageClass.Public, c.messageType));
        // Dropping bob's connection on the server side must remove his entry from userLookup.
        NetworkServer.DisconnectRemoteClient(bob.connectionToClient);
        Assert.False(Scene.State.userLookup.ContainsKey(1));
    }

    [Fact]
    public void ADroppedClientReconnectsAndLogsTheSameUserBackIn()
    {
        MainScene scene = Scene.Start("alice");
        User before = Scene.State.userLookup[0];
        TMP_Text status = scene.connectingBar.GetComponentInChildren<TMP_Text>();
        List<string> seen = new List<string>();

        // Stopping only the client makes the host's client drop while the server keeps running.
        scene.network.StopClient();
        // Fifty frames of 0.1 s give five simulated seconds; the status text is sampled each frame
        // so every stage of the reconnect is recorded.
        for (int i = 0; i < 50; i++) { Host.Frame(0.1f); seen.Add(status.text); }

        Assert.Contains(seen, s => s.StartsWith("You've been disconnected!"));
        Assert.Contains("Reconnecting...", seen);
        // The final status is compared with its spelling exactly as the scene writes it.
        Assert.Equal("Reconnected Successsfully!", seen.Last());
        User after = Scene.State.userLookup[0];
        // Username, uniqueID and room are compared as one tuple: the reconnected entry must be the
        // same user, not a new one.
        Assert.Equal((before.username, before.uniqueID, before.room), (after.username, after.uniqueID, after.room));
        Assert.Equal(NetworkSettings.instance.ip, scene.network.networkAddress);
    }

    [Fact]
    public void LoginMakesAModeratorByDefaultAndTheChordMakesAStandardUser()
    {
        MainScene scene = Scene.Start("alice");
        // A chat line is needed so the first ChatViewController below exists to check its
        // background colour.
        scene.Say("hello");
        Assert.Equal(UserType.Moderator, Scene.State.userLookup[0].userType);
        Assert.Contains("alice (mod)", scene.members.usernames);
        ChatViewController line = scene.messageView.content.GetComponentsInChildren<ChatViewController>()[0];
        Assert.Equal(line.modColor, line.background.color);

        // A fresh scene with moderator false stands in for the key chord that logs in a standard
        // user.
        scene = Scene.Start("bob", moderator: false);
        Assert.Equal(UserType.Standard, Scene.State.userLookup[0].userType);
        // Exactly one member name starts with "bob", and it carries no "(mod)" suffix.
        Assert.Equal(new[] { "bob" }, scene.members.usernames.Where(n => n.StartsWith("bob")));
    }

    [Fact]
    public void AnEmptyUsernameLeavesSubmitDisabled()
    {
        MainScene scene = Scene.Start();
        // Submitting an empty name must leave the title screen up, Submit disabled and the app not
        // ready.
        scene.Say("");
        Assert.False(scene.title.submitButton.interactable);
        Assert.True(scene.title.gameObject.activeSelf);
        Assert.False(scene.app.ready);
    }

    [Fact]
    public void DuringABreakoutANewUserJoinsTheEmptiestThinkTankWithAWelcome()
    {
        MainScene scene = Scene.Start("alice");
        // Two breakout rooms are created before anyone else joins.
        scene.Say("/breakout 2");
        Scene.Remote("bob");
        Scene.Remote("carol");

        // Each newcomer goes to the emptiest room, so bob and carol end up in different rooms.
        Assert.NotEqual(Scene.State.userLookup[1].room, Scene.State.userLookup[2].room);
        // The welcome is a Private entry addressed to carol's uniqueID, searched in the full
        // history.
        Assert.Contains(Scene.State.chatLogHistory, c => c.messageType == MessageClass.Private
            && c.toUserID == Scene.State.userLookup[2].uniqueID && c.message.StartsWith("Welcome, carol."));
    }

    [Fact]
    public void TheChatViewShowsTheRoomsLinesCutLongOnesAndCountsMembers()
    {
        MainScene scene = Scene.Start("bob", moderator: false);
        scene.Say("hi there");
        // A 2500-character message must be shown cut to under 2100 characters and ending with
        // "...".
        scene.Say(new string('x', 2500));
        Player carol = Scene.Remote("carol");
        carol.TryJoinRoom(-1);
        // userLookup[1] is carol, as the second connection; she is in room -1, so her line must
        // not appear in bob's room 0 view.
        carol.CmdSendChatEntry(new ChatEntry("elsewhere", Scene.State.userLookup[1], -1));
        // Running 0.3 s lets the chat view and member list refresh before they are read.
        MainScene.Run(0.3f);

        string[] lines = scene.ChatLines();
        Assert.Contains("bob: hi there", lines);
        Assert.Contains(lines, l => l.StartsWith("bob: xxx") && l.Contains("...") && l.Length < 2100);
        Assert.DoesNotContain(lines, l => l.Contains("elsewhere"));
        // The counter reads 2 with bob and carol connected, even though carol has moved to room
        // -1.
        Assert.Equal("MEMBERS (2)", scene.members.userCounter.text);
        Assert.Equal("Global Room", scene.app.roomName.text);
        Assert.Equal("Round: 1", scene.app.round.text);

        // Once bob moves to room -1, carol's earlier line appears, so the view is rebuilt from the
        // room's history.
        scene.app.localPlayer.TryJoinRoom(-1);
        MainScene.Run(0.3f);
        Assert.Contains(scene.ChatLines(), l => l.Contains("carol: elsewhere"));
    }

    [Fact]
    public void TheClockTurnsRedUnderTenSeconds()
    {
        MainScene scene = Scene.Start("alice");
        Assert.Equal(Color.black, scene.app.timer.color);
        // Setting five seconds puts the clock under the ten-second threshold, so its text starts
        // "0:0" and turns red.
        scene.Say("/settimer 5");
        Assert.StartsWith("0:0", scene.app.timer.text);
        Assert.Equal(Color.red, scene.app.timer.color);
    }

    [Fact]
    public void AnotherUserTypingInYourRoomShowsTheIndicator()
    {
        MainScene scene = Scene.Start("alice");
        Player bob = Scene.Remote("bob");

        bob.CmdSetTyping(true);
        MainScene.Run(0.2f);
        // The indicator is the last chat line and counts only other users, so bob typing gives "1
        // other person".
        Assert.Equal("1 other person is typing...", scene.ChatLines().Last());

        // Clearing typing must remove the indicator line after the next refresh.
        bob.CmdSetTyping(false);
        MainScene.Run(0.2f);
        Assert.DoesNotContain("1 other person is typing...", scene.ChatLines());
    }

    [Fact]
    public void PlayerCommandsPrintStatsListRoomsForModeratorsAndSendTheRestAsChat()
    {
        MainScene scene = Scene.Start("bob", moderator: false);
        scene.Say("/stats");
        scene.Say("/rooms");
        scene.Say("/unknown");

        // "/stats" prints a local System line for bob.
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System: STATS: \n-FPS instant: "));
        // The stats text never reaches chatLogHistory.
        Assert.DoesNotContain(Scene.State.chatLogHistory, c => c.message.StartsWith("STATS"));
        // "/rooms" from a non-moderator is still logged, but as ModOnly, so bob's own view must
        // not show it.
        Assert.Contains(Scene.State.chatLogHistory, c => c.messageType == MessageClass.ModOnly && c.message.StartsWith("ROOMS LIST:"));
        Assert.DoesNotContain(scene.ChatLines(), l => l.Contains("ROOMS LIST"));
        // An unknown command is sent as an ordinary chat line with its slash.
        Assert.Contains("bob: /unknown", scene.ChatLines());
    }

    [Fact]
    public void NetworkMessagesLogInAndAddChatEntries()
    {
        MainScene scene = Scene.Start();
        Player player = scene.app.localPlayer;
        User dana = new User("dana", Color.white, UserType.Standard);
        dana.AssignUniqueID();

        // Logs dana in through the player directly, bypassing the title screen, then sends her
        // line through the Messager.
        player.LoginUser(dana);
        player.GetComponent<Messager>().SendChatEntry(dana, new ChatEntry("sent as a message", dana));
        // The chat view shows lines only once the app is ready, so this is set before running
        // frames.
        scene.app.ready = true;
        MainScene.Run(0.3f);

        // The very same User object must sit in the lookup, not a copy.
        Assert.Same(dana, Scene.State.userLookup[0]);
        Assert.Contains("dana: sent as a message", scene.ChatLines());
    }
}
