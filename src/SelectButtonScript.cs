using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/**
 * A button that chooses one of its options in the select dialog; the one-choice twin of FilterButtonScript.
 */
public class SelectButtonScript : MonoBehaviour
{
    public SelectDropdownScript dropdown;
    public Text label;
    public string selectedOption;
    public string[] options;

    void Start()
    {
        GetComponent<Button>().onClick.RemoveAllListeners();
        GetComponent<Button>().onClick.AddListener(() => OnClicked());
    }

    public void OnClicked()
    {
        dropdown.ShowDialog(options, new string[] { selectedOption }, (string[] _selectedOptions) =>
        {
            // a newly ticked option wins over the one chosen before
            string choice = _selectedOptions.FirstOrDefault(option => option != selectedOption) ?? _selectedOptions.FirstOrDefault();
            if (choice != null)
            {
                selectedOption = choice;
                label.text = selectedOption;
            }
        });
    }

    public void SetOptions(string[] _options, string _selected)
    {
        options = _options;
        selectedOption = _selected;
        label.text = selectedOption;
    }
}
