/*
 * Collects resources from its linked room through the room's ship when clicked, returning that
 * call's result.
 */
using UnityEngine;
using ExtensionMethods;

public class ResourceFloater : MonoBehaviour
{
	private Room linkedRoom;
	
	public Room LinkedRoom
	{
		set { linkedRoom = value; }
	}
	
	public bool Clicked()
	{
		return linkedRoom.ParentShip.BuildShip.CollectFrom(linkedRoom);
	}
}
