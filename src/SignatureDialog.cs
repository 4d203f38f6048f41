/*
 * Lets the user draw a signature with the pointer onto a 400×200 texture shown in signatureImage,
 * and returns it as a base64 PNG string. ShowDialog stores the callback and paints the texture
 * white before showing the dialog, so a reused dialog starts blank. A press records the start
 * point in texture pixels, and each drag event draws from the last point to the new one. OK
 * encodes the texture and calls the callback, while Cancel only hides the dialog.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/********************************************************************/
/***                        Signature Dialog                      ***/
/********************************************************************/

/**
 * A signature drawn with the pointer on the dialog's area, handed back as a base64 PNG.
 */
public class SignatureDialog : MonoBehaviour, IPointerDownHandler, IDragHandler
{
    public RawImage signatureImage;

    private Texture2D texture;
    private Vector2 lastPoint;
    private Action<string> callback;

    public void ShowDialog(Action<string> _callback)
    {
        callback = _callback;
        OnClick_Clear();
        gameObject.SetActive(true);
    }

    public void OnClick_Clear()
    {
        // The texture is created only on the first clear; later clears repaint the same texture.
        if (texture == null)
            texture = new Texture2D(400, 200);
        Color[] pixels = new Color[texture.width * texture.height];
        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = Color.white;
        texture.SetPixels(pixels);
        texture.Apply();
        signatureImage.texture = texture;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        lastPoint = toPixel(eventData.position);
    }

    public void OnDrag(PointerEventData eventData)
    {
        Vector2 point = toPixel(eventData.position);
        // There is one step per pixel of distance, and at least one so that i / steps never
        // divides by zero. For example, from (10,10) to (13,14) the distance is 5, which gives six
        // 3×3 black stamps at t = 0, 0.2, … 1.
        int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(lastPoint, point)));
        for (int i = 0; i <= steps; i++)
        {
            Vector2 p = Vector2.Lerp(lastPoint, point, (float)i / steps);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    texture.SetPixel((int)p.x + x, (int)p.y + y, Color.black);
        }
        texture.Apply();
        lastPoint = point;
    }

    public void OnClick_OK()
    {
        gameObject.SetActive(false);
        callback(Convert.ToBase64String(texture.EncodeToPNG()));
    }

    public void OnClick_Cancel()
    {
        gameObject.SetActive(false);
    }

    private Vector2 toPixel(Vector2 screenPos)
    {
        RectTransform rectTr = signatureImage.GetComponent<RectTransform>();
        Vector2 local = rectTr.worldToLocalMatrix.MultiplyPoint(screenPos);
        // The offset from the rect's lower-left corner is scaled to texture pixels. For example, a
        // point a quarter of the way across the rect gives x = 100.
        return new Vector2((local.x - rectTr.rect.x) / rectTr.rect.width * texture.width, (local.y - rectTr.rect.y) / rectTr.rect.height * texture.height);
    }
}
