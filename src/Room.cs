/*
 * Holds one chat room's identity and each user's per-topic sentiment, and pools those scores into
 * a room-wide average per topic. UpdateRoomSentiment merges topics through the shared answer
 * associations, so scores for an alias and its main answer count together. Users without a score
 * for a pooled topic count as zero in its average. RoomSentiment returns whatever the last update
 * stored.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Mirror;

[System.Serializable]
public class Room
{
    [Header("Constants")]
    public int id;
    public string name;
    public RoomType type;

    [Header("Variables")]
    public int numMessages;
    public int unsentMessageCounter = 0;
    Timer timeToMessageUpdate;
    Dictionary<User, SentimentTracker> sentimentTracker = new Dictionary<User, SentimentTracker>();
    Dictionary<string, float> roomSentiment = new Dictionary<string, float>();

    public Room()
    {

    }

    public Room(int id, string name, RoomType type) {
        this.id = id;
        this.name = name;
        this.type = type;
        // Only this constructor creates the timer; a Room built with the parameterless constructor
        // returns null from Timer().
        timeToMessageUpdate = new Timer(GameStateInterface.MAX_SECONDS_TO_ROOM_SENTIMENT_UPDATE);
    }

    public Dictionary<string, float> RoomSentiment() {
        return roomSentiment;
    }

    public Dictionary<User, SentimentTracker> SentimentTracker() {
        return sentimentTracker;
    }

    public void UpdateRoomSentiment() {
        Dictionary<string, float> sentimentSum = new Dictionary<string, float>();
        Dictionary<string, int> sentimentCount = new Dictionary<string, int>();

        // Sum sentiment
        foreach (User u in sentimentTracker.Keys) {
            foreach(string topic in sentimentTracker[u].sentiment.Keys) {
                string mergedTopic = MergedTopic(topic);
                
                // The first sighting of a merged topic sets its sum and count to zero before
                // adding.
                if (!sentimentSum.Keys.Contains(mergedTopic)) {
                    sentimentSum[mergedTopic] = 0;
                    sentimentCount[mergedTopic] = 0;
                }
                // If two raw topics of one user merge to the same key, both add to the sum and
                // both count.
                sentimentSum[mergedTopic] += sentimentTracker[u].sentiment[topic];
                sentimentCount[mergedTopic]++;
            }
        }

        // Sentiment Correction
        foreach (User u in sentimentTracker.Keys) {
            // A user without an entry under a topic's key, after mapping, still adds to its divisor,
            // counting as zero. Scores 0.8 and none average to 0.4.
            foreach(string topic in sentimentSum.Keys.Where(o=>!sentimentTracker[u].sentiment.Keys.Any(t => MergedTopic(t) == o))) {
                sentimentCount[topic]++;
            }
        }

        // Average
        foreach (string topic in sentimentSum.Keys.ToList()) {
            sentimentSum[topic] /= sentimentCount[topic];
        }

        // The new dictionary replaces the old one, so topics no user holds any more drop out.
        roomSentiment = sentimentSum;
    }

    /// <summary>
    /// The key a topic is pooled under: its main answer in answerAssociations, else itself.
    /// </summary>
    static string MergedTopic(string topic) {
        return GameStateInterface.instance.answerAssociations.TryGetValue(topic, out string merged) ? merged : topic;
    }

    public Timer Timer() {
        return timeToMessageUpdate;
    }
}

public enum RoomType { Global, ModView, ThinkTank, Waiting }
