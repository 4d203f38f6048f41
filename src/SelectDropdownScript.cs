/*
 * Shows one toggle per option, ticked when the option is in the selected list; OK hands the
 * callback the ticked options in option order, while Cancel only hides the dialog and never calls
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/**
 * A dialog with a toggle for each option; OK hands back the ticked options.
 */
public class SelectDropdownScript : MonoBehaviour
{
    public Transform content;
    public GameObject optionPrefab;

    private string[] options = new string[0];
    private List<Toggle> toggles = new List<Toggle>();
    private Action<string[]> callback;

    public void ShowDialog(string[] _options, string[] _selectedOptions, Action<string[]> _callback)
    {
        options = _options;
        callback = _callback;

        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }
        toggles.Clear();

        foreach (string option in options)
        {
            Toggle toggle = Instantiate(optionPrefab, content).GetComponent<Toggle>();
            toggle.GetComponentInChildren<Text>(true).text = option;
            toggle.isOn = _selectedOptions.Contains(option);
            toggles.Add(toggle);
        }

        gameObject.SetActive(true);
    }

    public void OnClick_OK()
    {
        gameObject.SetActive(false);
        // Pairs each option with the toggle at the same index, which holds because ShowDialog
        // cleared toggles and then added exactly one toggle per option, in order.
        callback(options.Where((option, i) => toggles[i].isOn).ToArray());
    }

    public void OnClick_Cancel()
    {
        gameObject.SetActive(false);
    }
}
