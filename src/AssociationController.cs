using UnityEngine;
using TMPro;

public class AssociationController : MonoBehaviour
{
    public TMP_Text answer;
    AnswerSentimentReadoutController readoutController;

    // Start is called before the first frame update
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Must run before Delete, since Delete goes through the readout passed here.
    /// </summary>
    public void Init(string answer, AnswerSentimentReadoutController readoutController)
    {
        this.answer.text = answer;
        this.readoutController = readoutController;
    }

    public void Delete()
    {
        readoutController.DestroyAssociation(this);
    }
}
