/*
 * Keeps a list of readout UI objects in step with the answer options held by GameStateInterface,
 * and scores each answer from per-room sentiment. Every 100th frame, or when called directly,
 * Redraw copies the options and destroys readouts whose answer is gone. It then sorts the options
 * by net support, creates any missing readouts, and redraws each with its rank and associated
 * keys. It also sets each readout's sibling index so the layout shows rank order. AnswerSentiment
 * turns per-room values into scope, mean sentiment and their product, which Redraw sorts by.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using UnityEngine.UI;
using System;

public class SentimentVisController : MonoBehaviour
{
    public List<AnswerSentiment> answerOptions = new List<AnswerSentiment>();
    public List<AnswerSentimentReadoutController> readouts;

    [Header("references")]
    public Transform content;
    public GameObject readoutPrefab;

    /// <summary>
    /// Set in Awake, so it points to whichever instance woke last.
    /// </summary>
    public static SentimentVisController instance;
    private void Awake()
    {
        instance = this;
    }

    // Update is called once per frame
    void Update()
    {
        if (Time.frameCount % 100 == 0)
        {
            Redraw();
        }
    }

    public void Redraw()
    {
        //Grab latest info from game state
        if (GameStateInterface.instance != null)
        {
            // When no game state exists, the previous answerOptions are kept and redrawn.
            answerOptions = GameStateInterface.instance.answerOptions.ToList();
        }

        //Remove readouts we don't need anymore
        var readoutsToRemove = readouts.Where((o) => { return answerOptions.Find((x) => { return x.answer == o.answer; }) == null; }).ToList();
        foreach (var r in readoutsToRemove)
        {
            readouts.Remove(r);
            Destroy(r.gameObject);
        }

        //Reorder readouts properly
        answerOptions = answerOptions.OrderByDescending((o) => { return o.netSupport; }).ToList();

        //Add new readouts if needed
        int i = 0;
        foreach (var answer in answerOptions)
        {
            var readout = readouts.Find((o) => { return o.answer == answer.answer; });
            if (readout == null)
            {
                //Add readout if it doesn't exist
                readout = Instantiate(readoutPrefab, content).GetComponent<AnswerSentimentReadoutController>();
                readouts.Add(readout);
                readout.Init(answer.answer);
            }

            //Redraw readout
            var associations = GameStateInterface.instance == null ? new List<string>() : GameStateInterface.instance.answerAssociations.Where((o) => { return o.Value == answer.answer; }).Select((o) => { return o.Key; }).ToList();
            readout.Redraw(answer.sentiment, answer.scope, answer.netSupport, i + 1, associations);

            //Reorder readout accordingly
            readout.transform.SetSiblingIndex(i);
            LayoutRebuilder.MarkLayoutForRebuild(readout.transform as RectTransform);

            i++;
        }

        //Refresh entire view
        LayoutRebuilder.MarkLayoutForRebuild(transform.parent as RectTransform);
    }
}

[Serializable]
public class AnswerSentiment
{
    public string answer;
    public float scope;
    public float sentiment;
    public float netSupport;

    /// <summary>
    /// Keyed by room ID, so a repeated measurement for one room overwrites the old value and each
    /// room counts once.
    /// </summary>
    Dictionary<int, float> roomSentiments;

    /// <summary>
    /// Only this constructor computes the metrics at once; the others leave them at zero until
    /// RecalculateMetrics runs.
    /// </summary>
    public AnswerSentiment(string answer, Dictionary<int, float> roomSentiments, int totalRooms)
    {
        Init();
        this.answer = answer;
        this.roomSentiments = roomSentiments;
        RecalculateMetrics(totalRooms);
    }

    public AnswerSentiment(string answer) {
        Init();
        this.answer = answer;
    }

    public AnswerSentiment() {
        Init();
    }

    void Init()
    {
        roomSentiments = new Dictionary<int, float>();
    }

    public void AddSentimentMeasurement(int roomID, float sentiment) {
        roomSentiments[roomID] = sentiment;
    }

    public void RecalculateMetrics(int totalRooms)
    {
        //Support Scope
        scope = (float)roomSentiments.Count / totalRooms;

        //Support Sentiment
        sentiment = 0f;
        // Sentiment is the mean of the room values. For example, rooms at 2.0 and 1.0 give 1.5,
        // and with 4 total rooms scope is 0.5, so netSupport is 0.75. With no rooms the loop is
        // skipped and sentiment stays 0.
        foreach (int r in roomSentiments.Keys)
        {
            sentiment += roomSentiments[r] / roomSentiments.Count;
        }

        //Net sentiment
        netSupport = scope * sentiment;
    }

    /// <summary>
    /// Returns the stored dictionary itself, so changes made through it affect later
    /// recalculations.
    /// </summary>
    public Dictionary<int, float> GetRoomSentiments() { 
        return roomSentiments;
    }
}
