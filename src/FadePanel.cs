/*
 * Scales a panel in or out around its RectTransform and deactivates it once fully shrunk. Show and
 * Hide only set the direction and starting scale; Update then moves scale toward 1 or 0 each
 * frame.
 */
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                          Fade Panel                          ***/
/********************************************************************/

public class FadePanel : MonoBehaviour
{
    public bool visible = true;
    public RectTransform animRect;
    private float scale = 1;

    private void Start()
    {
        if (animRect == null)
            animRect = GetComponent<RectTransform>();
    }

    private void Update()
    {
        if(visible)
            scale = Mathf.Clamp(scale + Time.unscaledDeltaTime * 3, 0, 1);
        else
            scale = Mathf.Clamp(scale - Time.unscaledDeltaTime * 3, 0, 1);
        // Scale changes by 3 per unscaled second, so each animation takes a third of a second, and
        // is drawn through a fourth root, e.g. scale 0.0625 draws at 0.5.
        float x = Mathf.Pow(Mathf.Pow(scale, 0.5f), 0.5f);
        animRect.localScale = new Vector3(x, x, x);
        if(!visible && scale == 0)
        {
            gameObject.SetActive(false);
        }
    }

    public void Show(bool animate = true)
    {
        visible = true;
        if (animate)
        {
            // Setting localScale right away keeps the panel from showing at full size before the
            // next Update.
            scale = 0;
            animRect.localScale = new Vector3(0, 0, 0);
        }
        else
        {
            scale = 1;
            animRect.localScale = new Vector3(1, 1, 1);
        }
        gameObject.SetActive(true);
    }

    public void Hide()
    {
        visible = false;
        scale = 1;
    }

    public void Toggle()
    {
        if (visible)
            Hide();
        else
            Show(true);
    }
}
