using System;

/// <summary>
/// Reports once the given view is current and done loading.
/// </summary>
public class TutoSceneListener : TutoListener
{
    private Scene scene;

    public void Init(Scene scene, string message, Action<UnityEngine.Object, string> callback)
    {
        this.scene = scene;
        Init(message, callback);
    }

    private void Update()
    {
        if (callback != null && SceneController.Instance.CurrentScene == scene && !SceneController.Instance.LoadingScene)
        {
            ReportOnce();
        }
    }
}
