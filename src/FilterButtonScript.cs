/*
 * Keeps a list of options and the chosen subset, shows the size of the subset on countLabel, and
 * opens the shared dropdown dialog when clicked. The dialog's callback replaces the selection,
 * refreshes the label and raises onChanged. SetOptions replaces both lists from code and refreshes
 * the label without raising onChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FilterButtonScript : MonoBehaviour
{
    public SelectDropdownScript dropdown;
    public Text countLabel;
    public string[] selectedOptions = new string[0];
    public string[] options;
    public UnityEvent onChanged;

    // Start is called before the first frame update
    void Start()
    {
        GetComponent<Button>().onClick.RemoveAllListeners();
        GetComponent<Button>().onClick.AddListener(() => OnClicked());
    }

    public void UpdateLabel()
    {
        countLabel.text = String.Format("{0}", selectedOptions.Length);
    }

    public void OnClicked()
    {
        dropdown.ShowDialog(options, selectedOptions, (string[] _selectedOptions) =>
        {
            selectedOptions = _selectedOptions;
            UpdateLabel();
            onChanged.Invoke();
        });
    }

    public void SetOptions(string[] _options, bool _selectAll)
    {
        options = _options;
        if (_selectAll)
        {
            // Selecting all stores the options array itself as the selection, not a copy.
            selectedOptions = options;
        }
        else
        {
            selectedOptions = new string[] { };
        }

        UpdateLabel();
    }

    public void SetOptions(string[] _options, IEnumerable<string> _selected)
    {
        options = _options;
        selectedOptions = _selected.ToArray();

        UpdateLabel();
    }
}
