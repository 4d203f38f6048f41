/*
 * Replaces a sibling Text's content with the German string once at Start, only on a German system
 * and only when that string is not blank; otherwise the authored text stays.
 */
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                         Text Localizer                       ***/
/********************************************************************/

public class TextLocalizer : MonoBehaviour
{
    [Multiline(2)] public string german;

    private void Start()
    {
        var text = GetComponent<Text>();
        if (text == null)
            return;

        if (Application.systemLanguage == SystemLanguage.German && !string.IsNullOrWhiteSpace(german))
            text.text = german;
    }
}
