/*
 * Handles a click on a room's floating text by opening the overlay window of the room type set
 * through Init, and throws for any type other than tech lab or armory.
 */
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TextFloater : MonoBehaviour
{
    RoomType type;

    public void Init(RoomType typeIn)
    {
        type = typeIn;
    }

    public void Clicked()
    {
        switch (type)
        {
            case RoomType.TECH_LAB:
                CommonUi.Instance.SwitchOverlay(EditRoomPanel.Instance.TechLabWindowInstance.gameObject);
                break;
            case RoomType.ARMORY:
                // The armory grid is rebuilt before the overlay switch, whereas the tech lab
                // window rebuilds itself in OnEnable.
                EditRoomPanel.Instance.ArmoryWindowInstance.SetupGrid();
                CommonUi.Instance.SwitchOverlay(EditRoomPanel.Instance.ArmoryWindowInstance.gameObject);
                break;
            default:
                throw new TitanException("Don't know what to do for :" + type);
        }
    }
}
