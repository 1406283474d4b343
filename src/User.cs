/*
 * Serializable chat user holding name, role, ID, room and a color. The color is stored as an RGBA
 * float array and turned back into a Color on request. AssignUniqueID gives a random numeric ID
 * and a color chosen by role.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using System;
using Random = UnityEngine.Random;

[System.Serializable]
public class User
{
    [Header("Settings")]
    public string username = "";
    public UserType userType = UserType.Standard;
    public string uniqueID;
    public float[] color;

    [Header("Variable Readout")]
    public int room;
    public bool isTyping;
    public float loginTime;

    public User() { }
    /// <summary>
    /// Copies identity and room, but shares the same color array; isTyping and loginTime keep their
    /// defaults.
    /// </summary>
    public User(User u)
    {
        username = u.username;
        uniqueID = u.uniqueID;
        color = u.color;
        userType = u.userType;
        room = u.room;
    }

    public User(string username, Color color, UserType userType)
    {
        this.username = username;
        this.userType = userType;
        SetColor(color);
    }

    public void AssignUniqueID()
    {
        // Unity's integer Range excludes the max, so int.MaxValue itself is never chosen.
        uniqueID = Random.Range(int.MinValue, int.MaxValue).ToString();

        // Moderators get yellow, so userType must be set before this call; channels between 0.1
        // and 0.9 keep random colors away from black and white.
        Color c = (userType == UserType.Moderator) ? Color.yellow : new Color(
            Random.Range(0.1f, 0.9f),
            Random.Range(0.1f, 0.9f),
            Random.Range(0.1f, 0.9f)
        );

        SetColor(c);
    }

    public void SetColor(Color c)
    {
        // GetColor reads back in this RGBA order and returns black if no color was ever set.
        color = new float[] { c.r, c.g, c.b, c.a };
    }

    public Color GetColor()
    {
        if(color != null)
        {
            return new Color(color[0], color[1], color[2], color[3]);
        }
        return Color.black;
    }
}

public enum UserType { Standard, Moderator, System, Spectator }
