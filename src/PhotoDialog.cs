using System;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using NativeGalleryNamespace;

/********************************************************************/
/***                          Photo Dialog                        ***/
/********************************************************************/

/**
 * Lets the user choose a picture (desktop: a file; mobile: the camera or the gallery) and describe it.
 */
public class PhotoDialog : MonoBehaviour
{
    public GameObject sourcePanel;
    public GameObject descriptionPanel;
    public InputField descriptionInput;

    private Action<DateTime, byte[], string, string, bool> photoCallback;
    private Action<string> descriptionCallback;

    /**
     * Calls back with the picture's date, data, file name, description and whether it was just taken;
     * cancelling calls back with null data.
     */
    public void ShowDialog(Action<DateTime, byte[], string, string, bool> callback)
    {
        photoCallback = callback;

        if (Application.isMobilePlatform)
        {
            descriptionPanel.SetActive(false);
            sourcePanel.SetActive(true);
            gameObject.SetActive(true);
        }
        else
        {
            BimApp.current.fileBrowser.Browse("*.jpg|*.jpeg|*.png", file => onPictureChosen(file, false));
        }
    }

    /**
     * Asks for a description and hands it back on OK.
     */
    public void ShowDescriptionDialog(Action<string> callback)
    {
        descriptionCallback = callback;
        descriptionInput.text = "";
        sourcePanel.SetActive(false);
        descriptionPanel.SetActive(true);
        gameObject.SetActive(true);
    }

    public void OnClick_Camera()
    {
        NativeCamera.TakePicture(file => onPictureChosen(file, true));
    }

    public void OnClick_Gallery()
    {
        NativeGallery.GetImageFromGallery(file => onPictureChosen(file, false));
    }

    public void OnClick_OK()
    {
        gameObject.SetActive(false);
        descriptionCallback(descriptionInput.text);
    }

    public void OnClick_Cancel()
    {
        gameObject.SetActive(false);
        takePhotoCallback()?.Invoke(DateTime.Now, null, null, null, false);
    }

    private void onPictureChosen(string file, bool isNew)
    {
        if (string.IsNullOrEmpty(file))
            return;

        byte[] data = File.ReadAllBytes(file);
        DateTime date = isNew ? DateTime.Now : File.GetLastWriteTime(file);
        ShowDescriptionDialog(description =>
        {
            takePhotoCallback()?.Invoke(date, data, Path.GetFileName(file), description, isNew);
        });
    }

    private Action<DateTime, byte[], string, string, bool> takePhotoCallback()
    {
        var callback = photoCallback;
        photoCallback = null;
        return callback;
    }
}
