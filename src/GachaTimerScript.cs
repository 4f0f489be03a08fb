/*
 * Refreshes the build UI's gacha notification each time the timed interval fires.
 */
using UnityEngine;

public class GachaTimerScript : TimedScript
{
	public override void TriggerAtInterval()
	{
		BuildUi.Instance.UpdateGachaNotification();
	}
}
