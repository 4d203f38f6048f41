/*
 * Keeps one scene-wide canvas reachable through the static current property and runs two shared UI
 * features: a modal dialog used for both confirmations and info popups, and a horizontal slide
 * between PageScript pages. FadePages records the two pages and resets progress, then Update moves
 * them each frame until the slide ends and hides the outgoing page. The dialog methods store a
 * single callback that OnConfirm runs after hiding the panel.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.IO;

/********************************************************************/
/***                          App Canvas                          ***/
/********************************************************************/

public class AppCanvas : MonoBehaviour /* Singleton */
{
    public SideMenu menu;
    public Transform body;
    public FadePanel confirmDialog;
    public Text confirmText;
    public Text confirmTitle;
    public GameObject cancelButton;

    private PageScript _fadeCurrent;
    private PageScript _fadeTarget;
    private float _fadeValue;
    private bool _fadeBack;

    private Action _confirmCallback;

    public static AppCanvas current { get; private set; }

    private void Awake()
    {
        // Set in both Awake and Start, so with several instances the last one to run owns current.
        current = this;
    }

    private void Start()
    {
        current = this;
        Application.targetFrameRate = 30;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }

    private void Update()
    {
        if (_fadeTarget != null)
        {
            // Progress grows by 2 per unscaled second, so a slide lasts half a second even when
            // timeScale is zero; the square root eases it out, e.g. at progress 0.25 the pages
            // have already moved half a screen width.
            _fadeValue = Mathf.Clamp(_fadeValue + Time.unscaledDeltaTime * 2, 0, 1);
            float x = Mathf.Pow(_fadeValue, 0.5f); 
            if (_fadeBack)
            {
                if (_fadeCurrent != null)
                    _fadeCurrent.GetRect().localPosition = new Vector3(x * Screen.width, 0, 0);
                _fadeTarget.GetRect().localPosition = new Vector3(x * Screen.width - Screen.width, 0, 0);
            }
            else
            {
                if (_fadeCurrent != null)
                    _fadeCurrent.GetRect().localPosition = new Vector3(-x * Screen.width, 0, 0);
                _fadeTarget.GetRect().localPosition = new Vector3(Screen.width - x * Screen.width, 0, 0);
            }
            // Clamp returns exactly 1 at the end, so this check fires; only then is the outgoing
            // page notified and deactivated, and clearing _fadeTarget stops further movement.
            if (_fadeValue == 1)
            {
                if (_fadeCurrent != null)
                {
                    _fadeCurrent.OnHidePage();
                    _fadeCurrent.gameObject.SetActive(false);
                }
                _fadeTarget = null;
            }
        }
    }

    public void ShowConfirmDialog(string title, string text, Action confirmCallback) 
    {
        _confirmCallback = confirmCallback;
        confirmTitle.text = title;
        confirmText.text = text;
        cancelButton.SetActive(true);
        confirmDialog.Show();
    }

    public void ShowInfoPopup(string title, string text, Action confirmCallback = null)
    {
        _confirmCallback = confirmCallback;
        confirmTitle.text = title;
        confirmText.text = text;
        cancelButton.SetActive(false);
        confirmDialog.Show();
    }

    public void OnConfirm()
    {
        confirmDialog.Hide();
        if(_confirmCallback != null)
            _confirmCallback();
    }

    public void FadePages(PageScript currentPage, PageScript targetPage, bool isBack = false)
    {
        _fadeCurrent = currentPage;
        _fadeTarget = targetPage;
        _fadeValue = 0;
        _fadeBack = isBack;
        _fadeTarget.gameObject.SetActive(true);
        // The target starts one screen width to the left for a back slide and to the right
        // otherwise; OnShowPage runs now, while OnHidePage on the outgoing page waits for the end
        // of the slide in Update.
        if (isBack)
            _fadeTarget.GetRect().localPosition = new Vector3(-Screen.width, 0, 0);
        else
            _fadeTarget.GetRect().localPosition = new Vector3(Screen.width, 0, 0);
        _fadeTarget.OnShowPage();
    }

    public static string GetAndroidInternalFilesDir()
    {
        if (Application.platform == RuntimePlatform.Android)
        {
            string[] candidatePaths =
            {
                "/storage/emulated/0",
                "/mnt/sdcard",
                "/storage/sdcard0",
                "/storage/sdcard1",
                "/storage",
                "/sdcard"
            };

            foreach (var path in candidatePaths)
            {
                if (Directory.Exists(path))
                    return path;
            }

            return "";
        }

        return "";
    }
}
