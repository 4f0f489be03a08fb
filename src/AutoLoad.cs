using UnityEngine;
using UnityEngine.SceneManagement;

public class AutoLoad : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {
        // Loads the Common scene as soon as this object starts.
        SceneManager.LoadScene("Common");
    }
}
