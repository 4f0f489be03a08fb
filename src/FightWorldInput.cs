using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Class which only handles a script to check if the scene was dragged or tapped.
/// </summary>
public class FightWorldInput : MonoBehaviour, IDragHandler, IEventSystemHandler, IBeginDragHandler, IEndDragHandler, IPointerDownHandler, IPointerUpHandler
{

    /// <summary>
    /// Sibling controls are fetched in Start rather than in Awake, so no pointer event can be
    /// handled before Start has run.
    /// </summary>
    private CameraControl cameraControl;
    private bool doubleTouching = false;

    FightUi fightUi;

    /// <summary>
    /// Boolean to determine if the player has dragged the screen or not.
    /// </summary>
    private bool isDrag = false;

    internal void Start()
    {
        cameraControl = CameraControl.Instance;
        fightUi = GetComponentInParent<FightUi>();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        cameraControl.OnBeginDrag(eventData);
        isDrag = true;
    }

    public void OnDrag(PointerEventData eventData)
    {
        cameraControl.OnDrag(eventData);
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        cameraControl.OnEndDrag(eventData);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        fightUi.CancelRetreat();

        // When a second finger is down, the gesture counts as a pinch, so releasing it will not
        // register as a tap on the world.
        if (Input.touchCount > 1)
        {
            doubleTouching = true;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        // A release counts as a tap only if no drag began and no second finger touched down since
        // the pinch flag was last cleared.
        if (!isDrag && !doubleTouching)
        {
            //OnWorldClicked
            fightUi.WorldClicked(eventData);
        }
        isDrag = false;

        // The pinch flag is cleared only when exactly one touch is reported at release; otherwise
        // it carries over into the next gesture.
        if (Input.touchCount != 1)
        {
            return;
        }

        //Reset values
        doubleTouching = false;
    }
}
