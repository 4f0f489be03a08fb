using UnityEngine;

// The game's wrapper of the Kongregate service. None is available here.
public class KongregateManager
{
    public static KongregateManager Instance { get; } = new KongregateManager();

    public void OpenKongregateWindow()
    {
        Debug.Log("Kongregate window: no Kongregate service");
    }

    public void TriggerMessageEvent()
    {
        Debug.Log("Kongregate message event: no Kongregate service");
    }
}
