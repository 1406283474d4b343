using UnityEngine;

public class QuestionStruct : MonoBehaviour
{
    public string question;
    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
