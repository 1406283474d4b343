// The rules the jobs rest on, through the scripts' own classes.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Sets room and id directly instead of calling AssignUniqueID, so the private message below
    /// can name a fixed recipient id.
    /// </summary>
    static User MakeUser(string name, UserType type, int room, string id)
    {
        User u = new User(name, Color.white, type);
        u.room = room;
        u.uniqueID = id;
        return u;
    }

    [Fact]
    public void MessagesReachTheirRoomTheModRoomTheirRecipientAndModerators()
    {
        User alice = MakeUser("alice", UserType.Standard, 1, "a");
        User bob = MakeUser("bob", UserType.Standard, 2, "b");
        User mod = MakeUser("mod", UserType.Moderator, -1, "m");
        ChatEntry inRoom1 = new ChatEntry("hi", alice, 1);
        ChatEntry toBob = new ChatEntry("psst", alice, -1, MessageClass.Private, "b");
        ChatEntry modOnly = new ChatEntry("log", alice, messageClass: MessageClass.ModOnly);

        // The moderator sits in room -1 yet still receives the room 1 message. A private message
        // reaches its recipient and sender but not the moderator, and a ModOnly entry reaches only
        // the moderator.
        Assert.True(GameStateInterface.IsMessageForUser(inRoom1, alice));
        Assert.False(GameStateInterface.IsMessageForUser(inRoom1, bob));
        Assert.True(GameStateInterface.IsMessageForUser(inRoom1, mod));
        Assert.True(GameStateInterface.IsMessageForUser(toBob, bob));
        Assert.True(GameStateInterface.IsMessageForUser(toBob, alice));
        Assert.False(GameStateInterface.IsMessageForUser(toBob, mod));
        Assert.True(GameStateInterface.IsMessageForUser(modOnly, mod));
        Assert.False(GameStateInterface.IsMessageForUser(modOnly, alice));
    }

    [Fact]
    public void LastChatEntriesKeepTheNewestOverallOrInOneRoom()
    {
        User u = new User();
        // Messages "0" to "5" alternate between rooms 0 and 1 (i % 2), so room 1 holds "1", "3"
        // and "5".
        List<ChatEntry> log = Enumerable.Range(0, 6).Select(i => new ChatEntry(i.ToString(), u, i % 2)).ToList();

        // The last three overall are 3, 4 and 5. The last two of room 1 are 3 and 5, oldest first.
        // Asking for 100 returns all six.
        Assert.Equal(new[] { "3", "4", "5" }, GameStateInterface.GetLastChatEntries(log, 3).Select(c => c.message));
        Assert.Equal(new[] { "3", "5" }, GameStateInterface.GetLastChatEntries(log, 2, 1).Select(c => c.message));
        Assert.Equal(6, GameStateInterface.GetLastChatEntries(log, 100).Count);
    }

    [Fact]
    public void SentimentIsSmoothedAndUnmentionedAnswersDecay()
    {
        SentimentTracker t = new SentimentTracker();
        t.LogNewSentiment(new Dictionary<string, float> { ["pizza"] = 2f, ["pasta"] = 1f });
        t.LogNewSentiment(new Dictionary<string, float> { ["pizza"] = 3f });

        // Smoothing with pizza going from 2 to 3 gives 2 × 0.4 + 3 × 0.6 = 2.6. Pasta was not
        // mentioned, so it decays from 1 to 0.95.
        Assert.Equal(2f * 0.4f + 3f * 0.6f, t.sentiment["pizza"], 4);
        Assert.Equal(0.95f, t.sentiment["pasta"], 4);

        // An unsmoothed update replaces pizza with -1 exactly, and pasta is expected to stay at
        // 0.95.
        t.LogNewSentiment(new Dictionary<string, float> { ["pizza"] = -1f }, smooth: false);
        Assert.Equal(-1f, t.sentiment["pizza"]);
        Assert.Equal(0.95f, t.sentiment["pasta"], 4);
    }

    [Fact]
    public void RoomSentimentAveragesUsersCountsMissingAsZeroAndPoolsAssociations()
    {
        // Starts a scene with no user, since Scene.State must exist for the association table used
        // below.
        Scene.Start();
        Room r = new Room(1, "ThinkTank 1", RoomType.ThinkTank);
        SentimentTracker a = new SentimentTracker(), b = new SentimentTracker();
        a.LogNewSentiment(new Dictionary<string, float> { ["pizza"] = 0.8f, ["tacos"] = 2f });
        b.LogNewSentiment(new Dictionary<string, float> { ["pizza"] = 1.2f });
        r.SentimentTracker()[new User()] = a;
        r.SentimentTracker()[new User()] = b;

        r.UpdateRoomSentiment();
        // Pizza is (0.8 + 1.2) / 2 = 1.0. Tacos is (2 + 0) / 2 = 1.0, because the user without
        // tacos counts as zero.
        Assert.Equal(1.0f, r.RoomSentiment()["pizza"], 4);
        Assert.Equal(1.0f, r.RoomSentiment()["tacos"], 4);

        Scene.State.answerAssociations.Add("tacos", "pizza");
        r.UpdateRoomSentiment();
        Assert.Equal(new[] { "pizza" }, r.RoomSentiment().Keys);
        // Once tacos is associated under pizza, only pizza remains. The expected 4/3 is 0.8 + 2 +
        // 1.2 = 4 taken over three values.
        Assert.Equal(4f / 3f, r.RoomSentiment()["pizza"], 4);
    }

    [Fact]
    public void AnswerMetricsWeighSentimentByTheShareOfRooms()
    {
        AnswerSentiment a = new AnswerSentiment("pizza");
        a.AddSentimentMeasurement(1, 2f);
        a.AddSentimentMeasurement(2, 1f);
        a.RecalculateMetrics(4);

        // Two rooms out of four give a scope of 0.5. The sentiment is the mean of 2 and 1, which
        // is 1.5. Net support is 1.5 × 0.5 = 0.75.
        Assert.Equal(0.5f, a.scope, 4);
        Assert.Equal(1.5f, a.sentiment, 4);
        Assert.Equal(0.75f, a.netSupport, 4);
    }

    [Fact]
    public void ClockShowsMinutesAndPaddedSeconds()
    {
        // Minutes are not padded and seconds are always two digits: 90 becomes "1:30", 5 becomes
        // "0:05", and 600 becomes "10:00".
        Assert.Equal("1:30", Timer.FormatTimeAsClock(90));
        Assert.Equal("0:05", Timer.FormatTimeAsClock(5));
        Assert.Equal("10:00", Timer.FormatTimeAsClock(600));
    }
}
