using System.Collections.Generic;
using UnityEngine;
using System;
using Random = UnityEngine.Random;

public class SimulateRoomInterface : MonoBehaviour
{
    public List<Room> rooms = new List<Room>();
    public List<string> answers = new List<string>();
    public float probAnswer;
    public int numUsers;
    public SentimentVisController target;

    public bool redraw;

    // Start is called before the first frame update
    void Start()
    { 

    }

    // Update is called once per frame
    void Update()
    {
        if (redraw)
        {
            redraw = false;
            RegenerateData();
            target.Redraw();
        }
    }

    public void RegenerateData()
    {
        //Generate some users
        for (int i = 0; i < numUsers; i++)
        {
            //Pick room to put user in
            int rID = Random.Range(0, rooms.Count);

            //Create test user
            User u = new User($"tester_{i}", Color.white, UserType.Standard);

            //Insert sentiment tracker into room
            if (!rooms[rID].SentimentTracker().ContainsKey(u))
            {
                rooms[rID].SentimentTracker()[u] = new SentimentTracker();
            }

            //Generate random sentiments for each answer
            Dictionary<string, float> sentiments = new Dictionary<string, float>();
            foreach (string s in answers)
            {
                var haveAnswered = target.answerOptions.Find((o) => { return o.answer == s; });
                if (Random.Range(0f, 1f) < probAnswer + ((haveAnswered == null) ? 0 : haveAnswered.scope))
                {
                    float associationModifier = ((haveAnswered == null) ? 0 : haveAnswered.sentiment);
                    float randomness = Random.Range(-0.5f, 3f);
                    float value = Mathf.Max(-2.0f, Mathf.Min(3.0f, randomness + associationModifier * 2.0f));
                    sentiments[s] = value;
                }
            }

            //Log user's new sentiment
            rooms[rID].SentimentTracker()[u].LogNewSentiment(sentiments, true);
        }

        //Update room sentiment
        foreach (Room r in rooms)
        {
            r.UpdateRoomSentiment();
        }
    }
}
