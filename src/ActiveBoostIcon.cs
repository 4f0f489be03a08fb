/*
 * Holds image references but has empty Init, Update, UpdateIcon and UpdateBackground methods, so
 * attaching it changes nothing on screen.
 */
using UnityEngine;
using UnityEngine.UI;

public class ActiveBoostIcon : MonoBehaviour
{
	public Sprite backgroundActiveSelected;

	private Image icon;
	private Image iconDisabled;
	private Image background;
	
	public void Init(FightUi fightUiIn, CrewMember crewMemberIn)
	{
	}

	protected void Update() {
	}

	private void UpdateIcon() {
	}

	private void UpdateBackground() {
	}
}
