using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// The camera rig of the world view. The camera under it keeps its place relative to the rig, so
/// moving the rig moves the view: while enabled the rig glides to CameraTargetPos, and a drag
/// pans it with the ground point under the finger. Ships lie on the plane y = 0.
/// </summary>
public class CameraControl : MonoBehaviour
{
    [Serializable]
    public class SceneParameters
    {
        /// <summary>
        /// Rig positions for the scene; the first is where it starts.
        /// </summary>
        public List<Vector3> defaultPositions = new List<Vector3>();
    }

    /// <summary>
    /// The rig's settings per scene: sceneParameters[i] belongs to scenes[i].
    /// </summary>
    [Serializable]
    public class SceneParameterList
    {
        public Scene[] scenes = new Scene[0];
        public List<SceneParameters> sceneParameters = new List<SceneParameters>();
    }

    public static CameraControl Instance { get; private set; }

    [SerializeField]
    private Camera mainCamera;

    /// <summary>
    /// The camera that draws 3D models above the interface.
    /// </summary>
    public Camera CameraModelOverlay;

    public SceneParameterList sceneParameters = new SceneParameterList();

    /// <summary>
    /// 0 fully zoomed out, 1 fully zoomed in.
    /// </summary>
    public float zoom = 1f;

    /// <summary>
    /// Share of the remaining way to CameraTargetPos covered per second.
    /// </summary>
    public float followSpeed = 5f;

    public float shakeDuration = 0.3f;
    public float impactShakeStrength = 0.05f;
    public float areaImpactShakeStrength = 0.15f;
    public float roomDestroyedShakeStrength = 0.3f;
    public float bridgeDestroyedShakeStrength = 0.8f;

    private bool dragging;
    private Vector3 dragGroundPoint;
    private Vector3 cameraRestPosition;
    private Coroutine shake;

    public Camera Camera
    {
        get { return mainCamera; }
    }

    public Vector3 CameraTargetPos { get; set; }

    internal void Awake()
    {
        Instance = this;
        CameraTargetPos = transform.position;
        cameraRestPosition = mainCamera.transform.localPosition;
    }

    internal void Update()
    {
        if (!dragging)
        {
            transform.position = Vector3.Lerp(transform.position, CameraTargetPos, Mathf.Clamp01(followSpeed * Time.deltaTime));
        }
    }

    public float GetCurrentZoom()
    {
        return zoom;
    }

    public void CenterOnPos(Vector3 center)
    {
        CameraTargetPos = center;
    }

    /// <summary>
    /// The point on the ships' plane (y = 0) under the screen point.
    /// </summary>
    public Vector3 ScreenToWorldPoint(Vector2 position)
    {
        Vector3 near = mainCamera.ScreenToWorldPoint(new Vector3(position.x, position.y, 1f));
        Vector3 direction = mainCamera.ScreenToWorldPoint(new Vector3(position.x, position.y, 2f)) - near;
        if (Mathf.Abs(direction.y) < 0.0001f)
        {
            return new Vector3(near.x, 0, near.z);
        }
        return near - direction * (near.y / direction.y);
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = true;
        dragGroundPoint = ScreenToWorldPoint(eventData.position);
    }

    /// <summary>
    /// Moves the rig so that the ground point grabbed at the start stays under the finger.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!dragging)
        {
            OnBeginDrag(eventData);
            return;
        }
        transform.position += dragGroundPoint - ScreenToWorldPoint(eventData.position);
        CameraTargetPos = transform.position;
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        dragging = false;
    }

    public void PlayProjectileImpactShake(RoomType roomType)
    {
        bool areaWeapon = roomType == RoomType.ROCKET || roomType == RoomType.EMP;
        Shake(areaWeapon ? areaImpactShakeStrength : impactShakeStrength);
    }

    public void PlayRoomDestroyedShake()
    {
        Shake(roomDestroyedShakeStrength);
    }

    public void PlayBridgeDestroyedShake()
    {
        Shake(bridgeDestroyedShakeStrength);
    }

    /// <summary>
    /// A new shake replaces one still running.
    /// </summary>
    private void Shake(float strength)
    {
        if (shake != null)
        {
            StopCoroutine(shake);
        }
        shake = StartCoroutine(ShakeCamera(strength));
    }

    private IEnumerator ShakeCamera(float strength)
    {
        float end = Time.time + shakeDuration;
        while (Time.time < end)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * strength;
            mainCamera.transform.localPosition = cameraRestPosition + new Vector3(offset.x, offset.y, 0);
            yield return null;
        }
        mainCamera.transform.localPosition = cameraRestPosition;
        shake = null;
    }
}
