/*
 * Destroys its own GameObject when Remove is called.
 */
using UnityEngine;

public class MessageIndicatorController : MonoBehaviour
{
    public void Remove ()
    {
        Destroy(gameObject);
    }
}
