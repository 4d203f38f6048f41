// Stand-in for the NativeFilePicker, NativeGallery and NativeCamera plug-ins: the device's pickers and camera.
// They answer at once with the file named by the player's `pick FILE` command (taken by the next call).
using System;
using System.IO;
using UnityEngine;

public static class NativeFilePicker
{
    public enum Permission
    {
        Denied = 0,
        Granted = 1,
        ShouldAsk = 2
    }

    /// <summary>
    /// Always Granted here, unlike the plug-in, where the user may deny access.
    /// </summary>
    public static Permission CheckPermission(bool readPermissionOnly = false) => Permission.Granted;
    public static Permission RequestPermission(bool readPermissionOnly = false) => Permission.Granted;

    // Gives the picked file, or null (cancelled) when none was named.
    public static void PickFile(Action<string> callback, string[] allowedFileTypes)
    {
        Player.TakePick(out string file);
        callback?.Invoke(file);
    }

    // The user saves a copy: into DATA/exports.
    public static void ExportFile(string filePath, Action<bool> callback = null)
    {
        bool ok = File.Exists(filePath);
        if (ok)
        {
            string dir = Path.Combine(Application.persistentDataPath, "exports");
            Directory.CreateDirectory(dir);
            string target = Path.Combine(dir, Path.GetFileName(filePath));
            File.Copy(filePath, target, true);
            Player.Print("EXPORTED: " + target);
        }
        callback?.Invoke(ok);
    }
}

public static class NativeCamera
{
    // Gives the picked file; when none was named, a blank picture the camera "took" (a JPEG in DATA/temp).
    public static void TakePicture(Action<string> callback, int maxSize = -1)
    {
        // maxSize is ignored here; the plug-in downsizes to it.
        if (!Player.TakePick(out string file))
        {
            Texture2D tex = new Texture2D(64, 48);
            Color[] white = new Color[64 * 48];
            Array.Fill(white, Color.white);
            tex.SetPixels(white);
            file = Path.Combine(Application.temporaryCachePath, "camera_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".jpg");
            File.WriteAllBytes(file, tex.EncodeToJPG(75));
        }
        callback?.Invoke(file);
    }
}

namespace NativeGalleryNamespace
{
    public static class NativeGallery
    {
        // Gives the picked file, or null (cancelled) when none was named.
        public static void GetImageFromGallery(Action<string> callback, string title = "", string mime = "image/*")
        {
            Player.TakePick(out string file);
            callback?.Invoke(file);
        }
    }
}
