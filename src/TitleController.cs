using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;
using Firebase.Database;

#pragma warning disable 4014

public class TitleController : MonoBehaviour
{
    public User user;

    [Header("References")]
    public TMP_InputField usernameInput;
    public TMP_Text moderatorCallout;
    public Button submitButton;
    public NetworkManager network;
    public HyperChatController hyperChat;
    public TMP_Text usernameQuestion;

    // Start is called before the first frame update
    void Start()
    {
        submitButton.interactable = false;
        user = new User();
        TriggerMod();
    }

    // Update is called once per frame
    void Update()
    {
        //Check for moderator trigger
        if (Input.GetKeyDown(KeyCode.LeftShift) && Input.GetKey(KeyCode.M) && Input.GetKey(KeyCode.O) && Input.GetKey(KeyCode.D))
        {
            TriggerMod();
        }
    }

    void TriggerMod()
    {
        if (user.userType == UserType.Standard)
        {
            user.userType = UserType.Moderator;
            moderatorCallout.alpha = 1f;
        }
        else
        {
            user.userType = UserType.Standard;
            moderatorCallout.alpha = 0f;
        }
    }

    public void OnUpdateUsername(string username)
    {
        if (username.Length > 0)
        {
            submitButton.interactable = true;
        }
        else
        {
            submitButton.interactable = false;
        }
    }

    public void OnSubmitUsername()
    {
        //Make visual indicator to user happen
        usernameQuestion.text = $"Welcome, {usernameInput.text}.";

        //Userify and activate previously disabled chat window
        user.username = usernameInput.text.Replace(" ", "_");
        user.AssignUniqueID();
        user.room = 0;
        hyperChat.gameObject.SetActive(true);
        hyperChat.Init(user, true);

        //Turn off this gameobject to shut down this controller
        gameObject.SetActive(false);
    }
}
