/*
 * Fills a reusable rules dialog. Awake registers Instance, and Init caches the left bubble and
 * hides its template rule row. UpdateRules sets the title and close callback, then shows one row
 * per key locaKey1, locaKey2, … until a key is missing. Rows from earlier calls are reused and any
 * surplus is destroyed, so after each call rulesList holds exactly one row per rule.
 */
using System.Collections.Generic;
using ExtensionMethods;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using static UnityEngine.Mathf;

public class RulesWindow : MonoBehaviour
{
    public static RulesWindow Instance { get; private set; }

    private GameObject rulePrefab;
    private Transform bubbleLeft;
    private Transform ruleContainer;
    private List<Transform> rulesList;

    internal void Awake ()
    {
        Instance = this;
    }
    public void Init ()
    {
        this.bubbleLeft = transform.Find("BubbleLeft");
        this.rulePrefab = this.bubbleLeft.Find("Grid/Rule").gameObject;
        this.rulePrefab.SetActive(false);
        this.rulesList = new List<Transform>();
    }

    public void UpdateRules(string locaKey, string title, UnityAction callbackOnClose)
    {
        GetComponent<DialogLikeWindow>().SetOnCloseCallback(callbackOnClose);
        this.ruleContainer = this.bubbleLeft.Find("Grid");
        Transform rulesTitle = this.bubbleLeft.Find("Title");
        rulesTitle.GetComponent<TextMeshProUGUI>().text = title;

        int ruleIndex;
        for (ruleIndex = 0; LocalizationController.instance.Exists(locaKey + (ruleIndex + 1)); ruleIndex++)
        {
            Transform rule;
            if (this.rulesList.Count > ruleIndex)
            {
                rule = this.rulesList[ruleIndex];
            }
            else
            {
                rule = Instantiate(this.rulePrefab).transform;
                rule.gameObject.SetActive(true);
                this.rulesList.Add(rule);
            }
            
            rule.SetParent(this.ruleContainer);
            rule.localScale = Vector3.one;
            rule.Find("Text").GetComponent<TextMeshProUGUI>().text =
                LocalizationController.instance.Localize(locaKey + (ruleIndex + 1));
        }

        // Example: 5 rows from a previous call and 3 keys now. Rows 0 to 2 are refilled, and the
        // row at index 3 is removed twice as the list shifts down.
        while (this.rulesList.Count > ruleIndex)
        {
            Destroy(this.rulesList[ruleIndex].gameObject);
            this.rulesList.RemoveAt(ruleIndex);
        }
    }
}
