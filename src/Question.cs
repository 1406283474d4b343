/*
 * Serializable data pairing a question's text with a float timestamp; the default constructor
 * gives placeholder text and timestamp zero.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

[System.Serializable]
public class Question
{
    public string text;
    public float timestamp;

    public Question()
    {
        text = "Waiting for question...";
        timestamp = 0f;
    }

    public Question(string s, float time)
    {
        text = s;
        timestamp = time;
    }
}
