/*
 * Base for pages that AppCanvas slides in and out: GetRect caches the RectTransform on first use,
 * OnShowPage runs when a slide starts and OnHidePage when it ends.
 */
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                         Page Script Base                     ***/
/********************************************************************/

public class PageScript : MonoBehaviour 
{
    private RectTransform rect;

    public RectTransform GetRect()
    {
        if (rect == null)
            rect = GetComponent<RectTransform>();
        return rect;
    }

    public virtual void OnShowPage()
    {}

    public virtual void OnHidePage()
    {}
}
