/*
 * Keeps a running sentiment score per key and logs each raw dictionary it receives. With
 * smoothing, keys in the new dictionary blend 40% old with 60% new, unseen keys take the new
 * value, and keys missing from the update decay by 5%. Without smoothing, new values overwrite the
 * old ones and absent keys stay as they are.
 */
using Firebase.Database;
using System.Collections.Generic;
using UnityEngine;


[System.Serializable]
public class SentimentTracker
{
    public Dictionary<string, float> sentiment;
    public Dictionary<string, float> conviction;

    public List<Dictionary<string, float>> log_sentiments = new List<Dictionary<string, float>>();

    public SentimentTracker()
    {
        sentiment = new Dictionary<string, float>();
    }

    public void LogNewSentiment(Dictionary<string, float> sentiment_dict, bool smooth=true)
    {
        // Stores the caller's dictionary by reference, so later changes to it also show up in the
        // log.
        log_sentiments.Add(sentiment_dict);


        foreach (string key in sentiment_dict.Keys)
        {
            if (smooth)
            {
                if (sentiment.ContainsKey(key))
                {
                    // Example: an old value of 0.5 and a new value of 1.0 give 0.2 + 0.6 = 0.8.
                    sentiment[key] = sentiment[key] * 0.4f + sentiment_dict[key] * 0.6f;
                    Debug.Log($"Answer found: {key}, new sentiment: {sentiment[key]}");
                }
                else
                {
                    sentiment[key] = sentiment_dict[key];
                    Debug.Log($"Answer not found in existing dict: {key}, new sentiment: {sentiment[key]}");
                }
            }
            else
            {
                sentiment[key] = sentiment_dict[key];
            }
        }

        if (smooth)
        {
            // The keys are collected first, because changing a Dictionary while enumerating its
            // Keys throws.
            List<string> need_decaying = new List<string>();
            foreach (string key in sentiment.Keys)
            {
                if (!sentiment_dict.ContainsKey(key))
                {
                    need_decaying.Add(key);
                }
            }

            foreach (string key in need_decaying)
            {
                // Example: a key absent from 10 updates in a row keeps 0.95^10, about 0.60, of its
                // value.
                sentiment[key] *= 0.95f;
                Debug.Log($"Answer not found in new dict: {key}, new sentiment: {sentiment[key]}");
            }
        }

        
    }
}
