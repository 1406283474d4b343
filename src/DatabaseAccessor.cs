/*
 * Connects to Firebase on Init and then batches uploads. LogNewData only sets a flag. Update
 * uploads the session's chat log, question log and API log under HyperChat/sessionID once the flag
 * is set and the check-in interval has passed. However many times LogNewData is called within one
 * interval, it leads to only one upload.
 */
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using System.Data.Common;
using UnityEngine;
using UnityEngine.UIElements;
using System.Collections.Generic;
using Newtonsoft.Json;
using TMPro;
using System.Linq;
using System;

using Mirror;

public class DatabaseAccessor : NetworkBehaviour
{

    FirebaseApp app;
    public bool ready = false;

    public int secondsToCheckIn = 15;
    public List<ChatEntry> chatLog;

    [SerializeField]
    bool isModerator;
    public bool hasNewData = false;

    public FixedTimeCheckIn timeToUpload;


    public void Init()
    {
        Debug.Log("Starting Database");
        // Update calls timeToUpload, so Init must run before the first frame that has new data.
        timeToUpload = new FixedTimeCheckIn(secondsToCheckIn);

        ConnectToFirebase();
        

        DontDestroyOnLoad(this);
    }

    void Update()
    {
        if (hasNewData && timeToUpload.ShouldCheckIn())
        {
            Debug.Log("Here");
            // ToList passes a separate list of the chat history to the upload.
            UploadGameState(GameStateInterface.instance.chatLogHistory.ToList(), GameStateInterface.instance.sessionID, GameStateInterface.instance.questionHistory);
            // UploadGameState returns at its first await, so the timer and flag are reset while
            // the writes are still pending.
            timeToUpload.Reset();
            hasNewData = false;
        }
    }

    async void ConnectToFirebase()
    {
        FirebaseApp.CheckAndFixDependenciesAsync().ContinueWith(task =>
        {
            var dependencyStatus = task.Result;
            // The app reference is set only when every dependency is available.
            if (dependencyStatus == DependencyStatus.Available)
            {
                // Create and hold a reference to the FirebaseApp.
                app = FirebaseApp.DefaultInstance;
            }
            else
            {
                UnityEngine.Debug.LogError(System.String.Format(
                  "Could not resolve all Firebase dependencies: {0}", dependencyStatus));
                // Firebase Unity SDK is not safe to use here.
            }
        });

        Debug.Log("Firebase initialized successfully.");
    }
    

    // Uploads the chat log, question log and API log of the session to the database,
    // overwriting the data already stored for that session.
    public async void UploadGameState(List<ChatEntry> chatLog, string sessionID, List<Question> questionLog)
    {

        UnityEngine.Debug.Log("Uploading Game State");

        DatabaseReference reference = FirebaseDatabase.DefaultInstance.RootReference;


        string chatLogJson = JsonConvert.SerializeObject(chatLog);
        // Each write waits for the one before, so the chat log, question log and API log are
        // stored in that order.
        await reference.Child("HyperChat").Child(sessionID).Child("ChatLog").SetRawJsonValueAsync(chatLogJson);

        string questionLogJson = JsonConvert.SerializeObject(questionLog);
        await reference.Child("HyperChat").Child(sessionID).Child("QuestionLog").SetRawJsonValueAsync(questionLogJson);

        string api = JsonConvert.SerializeObject(GameStateInterface.instance.APILog);
        // The API log is keyed by the index of the last question; with three questions the key is
        // "2".
        await reference.Child("HyperChat").Child(sessionID).Child("APILog").Child((questionLog.Count-1)+"").SetRawJsonValueAsync(api);

        UnityEngine.Debug.Log("Finished Chat Log Backup: " + sessionID);
                
    }


    /// <summary>
    /// Called to mark that the state has changed; the actual upload happens later in Update.
    /// </summary>
    public void LogNewData()
    {

        hasNewData = true;
    }



}
