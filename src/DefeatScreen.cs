/*
 * Shows the defeat window. Init registers the static instance, hides the tip template and wires
 * the starmap button. Show starts a coroutine that waits, localizes the title from the end reason,
 * rebuilds the tips from the template and then switches the overlay to this screen. Init must run
 * before Show, because the coroutine uses windowTitle and the template.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class DefeatScreen : MonoBehaviour
{
    public static DefeatScreen Instance;

    public GameObject tipPrefab;
    private TextMeshProUGUI windowTitle;

    public void Init()
    {
        Instance = this;

        // The template stays inactive so it never appears itself; only its clones are activated.
        tipPrefab.SetActive(false);
        windowTitle = transform.Find("Window/Title").GetComponent<TextMeshProUGUI>();

        TitanButton goToStarmapButton = gameObject.transform.Find("Window/GoToStarmapButton").GetComponent<TitanButton>();
        goToStarmapButton.onClick.AddListener(delegate
        {
            FightUi.Instance.GoToStarmapClicked(goToStarmapButton, false);
        });
    }

    public void Show(EndGameReason message, float delay)
    {
        // The coroutine runs on SceneController rather than on this component, because this object
        // may still be inactive until the overlay switch.
        SceneController.Instance.StartCoroutine(showInternal(message, delay));
    }

    private IEnumerator showInternal(EndGameReason message, float delay)
    {
        // The fade overlay stops taking input for the duration of the delay.
        CommonUi.Instance.overlayFadeOut.GetComponent<CanvasGroup>().interactable = false;

        yield return new WaitForSeconds(delay);

        windowTitle.text = LocalizationController.instance.Localize("Fight_" + message.ToString());

        // delete old tips
        foreach (Transform oldTip in tipPrefab.transform.parent)
        {
            // The template is skipped so it survives to be cloned again on the next Show.
            if (oldTip.gameObject != tipPrefab)
                Destroy(oldTip.gameObject);
        }

        // Asks the settings for two defeat tips, and each tip gets its own clone of the template.
        List<GameSettings.DefeatTip> tips = GameSettingsManager.Instance.GetCurrentDefeatTips(2);

        foreach (GameSettings.DefeatTip tip in tips)
        {
            Transform tipTransform = Instantiate(tipPrefab).transform;

            tipTransform.SetParent(tipPrefab.transform.parent);
            // SetParent keeps world scale by default, which alters local scale under a scaled
            // canvas, so the scale is reset to one.
            tipTransform.localScale = Vector3.one;
            tipTransform.gameObject.SetActive(true);

            tipTransform.Find("Image").GetComponent<Image>().sprite = ResourceLoader.Instance.Load<Sprite>(tip.imagePath);
            tipTransform.Find("Title").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(tip.titleLocaKey);
            tipTransform.Find("Text").GetComponent<TextMeshProUGUI>().text = LocalizationController.instance.Localize(tip.textLocaKey);
        }

        CommonUi.Instance.SwitchOverlay(gameObject, true);
    }
}
