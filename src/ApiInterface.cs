/*
 * Sends a chat line to a local HTTP service and passes the scores it returns to the game state.
 * PostChat is a coroutine. It serializes the chat, question and session id as JSON, posts them to
 * the metadata endpoint and logs any failure. On success it parses a nested map of string keys to
 * scores and hands it to GameStateInterface with the room number. The static instance is only set
 * in Start, so callers must wait until then.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using System.Text.Json;
using Newtonsoft.Json;

public class ApiInterface : MonoBehaviour
{
    public static string ip = "http://127.0.0.1:5000";
    public static ApiInterface instance;

    // Start is called before the first frame update
    void Start()
    {
        instance = this;
    }

    // Update is called once per frame
    void Update()
    {

    }

    public IEnumerator PostChat(string chat, string questionText, string sessionID, int room)
    {
        Dictionary<string, string> data = new Dictionary<string, string>();
        data["chat"] = chat;
        data["questionText"] = questionText;
        data["sessionID"] = sessionID;

        // Convert to JSON
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(data);

        string uri = ip + "/metadata";

        using (UnityWebRequest webRequest = UnityWebRequest.Post(uri, json, "application/json"))
        {
            webRequest.SetRequestHeader("Content-Type", "application/json");

            yield return webRequest.SendWebRequest();

            // The last path segment, "metadata" here, labels the log messages.
            string[] pages = uri.Split('/');
            int page = pages.Length - 1;

            switch (webRequest.result)
            {
                case UnityWebRequest.Result.ConnectionError:
                case UnityWebRequest.Result.DataProcessingError:
                    Debug.LogError(pages[page] + ": Error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.ProtocolError:
                    Debug.LogError(pages[page] + ": HTTP Error: " + webRequest.error);
                    break;
                case UnityWebRequest.Result.Success:
                    Debug.Log(pages[page] + ":\nReceived: " + webRequest.downloadHandler.text);

                    // Decode the JSON data
                    Dictionary<string, Dictionary<string, float>> decodedData = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, float>>>(webRequest.downloadHandler.text.Replace("'", "\"").Replace("\n", ""));
                    print(string.Format("Parsed: {0}", decodedData ));

                    GameStateInterface.instance.LogBatchUserSentiment(decodedData, room);
                    break;
            }
        }
    }
}
