using System;
using UnityEngine;
using UnityEngine.UI;

/**
 * A row of a report view with the author's and the confirming signature and their texts.
 */
public class SignaturesRowScript : MonoBehaviour
{
    public Image signature1Image;
    public Text signature1Text;
    public Image signature2Image;
    public Text signature2Text;

    public void SetData(string signature1, string text1, string signature2, string text2)
    {
        setSignature(signature1Image, signature1);
        signature1Text.text = text1;
        setSignature(signature2Image, signature2);
        signature2Text.text = text2;
    }

    private void setSignature(Image image, string signature)
    {
        image.sprite = string.IsNullOrEmpty(signature) ? null : PagePhotos.loadSprite(Convert.FromBase64String(signature));
    }
}
