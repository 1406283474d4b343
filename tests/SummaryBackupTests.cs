// Summaries through the chat-completion stand-in, and the session backup to the database file.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Firebase.Database;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class SummaryBackupTests
{
    /// <summary>Records the thread that logs each propagation's start.</summary>
    sealed class ThreadLog : StringWriter
    {
        /// <summary>
        /// Managed thread IDs in write order, one per propagation start line.
        /// </summary>
        public readonly System.Collections.Generic.List<int> propagationThreads = new System.Collections.Generic.List<int>();

        public override void WriteLine(string value)
        {
            // Only lines starting "Propagating from" are recorded; every line is still passed to
            // the base writer.
            if (value.StartsWith("Propagating from")) { propagationThreads.Add(Environment.CurrentManagedThreadId); }
            base.WriteLine(value);
        }
    }

    /// <summary>
    /// Leaves room 1 with one line from alice and room 2 with none, then returns alice to room 0 so
    /// replies land where she reads them.
    /// </summary>
    static MainScene BreakoutWithLines()
    {
        MainScene scene = Scene.Start("alice");
        scene.Say("/breakout 2");
        scene.Say("/join 1");
        scene.Say("pepperoni is the best");
        scene.Say("/join 0");
        return scene;
    }

    /// <summary>
    /// Searches the whole history, not the view, for a line from sender in room whose message
    /// contains text.
    /// </summary>
    static bool Said(string sender, int room, string text) => Scene.State.chatLogHistory.Any(c => c.user.username == sender && c.room == room && c.message.Contains(text));

    [Fact]
    public void SummarizeRoomAnswersInTheGlobalRoomAndAnEmptyRoomHasNoDiscussion()
    {
        MainScene scene = BreakoutWithLines();
        scene.Say("/summarizeroom 1");
        Assert.Contains(scene.ChatLines(), l => l.StartsWith("System: Asked ChatGPT:"));
        // The reply appears in alice's room 0 view and quotes room 1's only line as a bullet.
        Assert.Contains("ChatGPT 3.5: -alice (mod): pepperoni is the best", scene.ChatLines());

        scene.Say("/summarizeroom 2");
        // Room 2 has no lines, so its summary is the fixed no-discussion text.
        Assert.Contains("ChatGPT 3.5: No discussion present.", scene.ChatLines());
    }

    [Fact]
    public void SummarizeGlobalGivesEachRoomTheGlobalObserversMessage()
    {
        BreakoutWithLines().Say("/summarizeglobal");
        foreach (int room in new[] { 0, -1, 1, 2 })
        {
            // Each of the four rooms gets the same message: room 1's bullet followed by the Room 2
            // heading.
            Assert.True(Said("Global Observer", room, "-alice (mod): pepperoni is the best\n-Room 2:"), $"room {room}");
        }
    }

    [Fact]
    public void PropagateSendsEachObserversBulletsToTheNextRoomAndFliesAMessage()
    {
        MainScene scene = BreakoutWithLines();
        ThreadLog log = new ThreadLog();
        Scene.Logged(written =>
        {
            scene.Say("/propagate");
            // At most 100 polls of one 0.02 s frame plus 10 ms of real time, stopping once
            // Observer 2's line reaches room 1.
            for (int i = 0; i < 100 && !Said("Observer 2", 1, "My observations"); i++) { Host.Frame(0.02f); Thread.Sleep(10); }
        }, log);

        // Both propagations must be logged on the test's own thread.
        Assert.Equal(new[] { Environment.CurrentManagedThreadId, Environment.CurrentManagedThreadId }, log.propagationThreads);

        // Each observer's bullets go to the next room: room 1 to 2, and room 2 wraps to 1.
        Assert.True(Said("Observer 1", 2, "My observations from group 1 are: \n-alice (mod): pepperoni is the best"));
        Assert.True(Said("Observer 2", 1, "My observations from group 2 are: \n-No discussion present."));
        Assert.NotEmpty(scene.roomMap.GetComponentsInChildren<MessageAnimator>());
    }

    [Fact]
    public void TheSessionIsBackedUpAfterNewDataAndAtNewSession()
    {
        // A fresh temp file per run keeps this backup apart from any other run.
        FirebaseDatabase.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        MainScene scene = Scene.Start("alice");
        DatabaseAccessor db = scene.network.database;
        scene.Say("hello backup");
        // New chat alone does not write the file; an upload waits for enough time since the last
        // check-in.
        Assert.False(File.Exists(FirebaseDatabase.FilePath));

        // Moving the last check-in 16 s back lets the next frame's check find enough time has
        // passed and upload.
        db.timeToUpload.lastCheckIn = DateTime.UtcNow.AddSeconds(-16);
        MainScene.Run(0.1f);
        // The backup nests each session under HyperChat by its session ID.
        JToken session = JObject.Parse(File.ReadAllText(FirebaseDatabase.FilePath))["HyperChat"][Scene.State.sessionID];
        Assert.Contains(session["ChatLog"], c => (string)c["message"] == "hello backup");
        Assert.StartsWith("Welcome to ", (string)session["QuestionLog"][0]["text"]);
        Assert.NotNull(session["APILog"]["0"]);

        // The ID is kept so the same session's node can be read again after "/newsession".
        string sessionID = Scene.State.sessionID;
        scene.Say("/setquestion Last question");
        // "/newsession" writes the backup at once, without moving the clock, and includes the
        // question set just before.
        scene.Say("/newsession");
        session = JObject.Parse(File.ReadAllText(FirebaseDatabase.FilePath))["HyperChat"][sessionID];
        Assert.Equal("Last question", (string)session["QuestionLog"][1]["text"]);
        Assert.NotNull(session["APILog"]["1"]);
        File.Delete(FirebaseDatabase.FilePath);
    }
}
