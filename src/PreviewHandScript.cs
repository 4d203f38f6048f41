/*
 * Draws a cursor image that follows the mouse and switches sprite by input: zoom for 0.35 seconds
 * after any scroll, move while left shift and the left button are held, click while the button
 * alone is held, and default otherwise.
 */
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                         Preview Hand Script                  ***/
/********************************************************************/

public class PreviewHandScript : MonoBehaviour
{
    RectTransform rect;
    Image img;
    
    public Sprite icon_Default;
    public Sprite icon_Click;
    public Sprite icon_Move;
    public Sprite icon_Zoom;
    float zoomTimer = 0.35f;

    void Start()
    {
        rect = GetComponent<RectTransform>();
        img = GetComponent<Image>();
    }

    // Update is called once per frame
    void Update()
    {
        // Setting both anchors to the mouse position divided by the screen size places the image
        // at that normalized spot in its parent.
        var v = new Vector2(Input.mousePosition.x / Screen.width, Input.mousePosition.y / Screen.height);
        rect.anchorMin = v;
        rect.anchorMax = v;
        
        zoomTimer = Mathf.Clamp01(zoomTimer - Time.deltaTime);
        if (Input.mouseScrollDelta.magnitude > 0)
            zoomTimer = 0.35f;
        
        if (zoomTimer > 0)
            img.sprite = icon_Zoom;
        else if (Input.GetKey(KeyCode.LeftShift) && Input.GetMouseButton(0))
            img.sprite = icon_Move;
        else if (Input.GetMouseButton(0))
            img.sprite = icon_Click;
        else
            img.sprite = icon_Default;
    }
}
