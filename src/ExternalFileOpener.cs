using UnityEngine;
using UnityEngine.UI;
#if UNITY_ANDROID
using UnityEngine.Android;
#endif

public class ExternalFileOpener
{
    public static void OpenFile(string path, string mimetype)
    {
    }
}
