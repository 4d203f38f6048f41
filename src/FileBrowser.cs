/*
 * Shows a file picker panel that lists the folders and matching files of one directory as buttons
 * under content and hands a chosen path to a callback. Browse and SaveFileDialog reset the shared
 * state (pattern, callback, selection, mode flag, visible button) and then call loadDirectory,
 * which rebuilds the list. Folder buttons and OnBackClick call loadDirectory again to move around.
 * OnSelectClick or OnSaveClick then passes the path to the stored callback and hides the panel, so
 * one of the two entry methods must run first to set that callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class FileBrowser : MonoBehaviour
{
    public GameObject prefab_FolderButton;
    public GameObject prefab_FileButton;

    public Button selectButton;
    public Button saveButton;

    public Text directoryText;
    public Text fileText;

    public Transform content;

    Action<string> _callback;
    /// <summary>
    /// Holds "*", one suffix pattern such as "*.txt", or several joined by '|' such as
    /// "*.txt|*.csv". loadDirectory removes every '*' and keeps files whose full path ends with
    /// what is left.
    /// </summary>
    string _searchPattern = "*";
    string _selectedFilePath;

    string currentDirectory;

    bool isSaveFileDialog;

    void Start()
    {
    }

    void loadDirectory(string dir)
    {
        currentDirectory = dir;
        directoryText.text = dir + " - " + _searchPattern;

        // Every child except the one named "Back" is destroyed, so the back button outlives each
        // rebuild while the old folder and file buttons go.
        foreach (Transform folderButton in content)
        {
            if (folderButton.gameObject.name != "Back")
            {
                Destroy(folderButton.gameObject);
            }
        }

        string[] files;

        string[] subdirectoryEntries = Directory.GetDirectories(dir);
        foreach (string folderPath in subdirectoryEntries)
        {
            GameObject folderButtonObject = Instantiate(prefab_FolderButton, content);

            folderButtonObject.GetComponentInChildren<Text>().text = Path.GetFileName(folderPath);
            // The foreach variable is fresh on each pass, so every button's closure keeps its own
            // folderPath.
            folderButtonObject.GetComponentInChildren<Button>().onClick.AddListener(() => loadDirectory(folderPath));
        }

        if (_searchPattern == "*")
        {
            files = Directory.GetFiles(dir);
        }
        else if (_searchPattern.Contains('|'))
        {
            List<string> filesList = new List<string>();

            string[] extensions = _searchPattern.Split('|');
            foreach (string extension in extensions)
            {
                // Entries are tested one by one, so "*.txt|*.csv" lists the .txt files first and
                // then the .csv files. The suffix test is case-sensitive.
                filesList.AddRange(Directory.GetFiles(dir).Where(Key => Key.EndsWith(extension.Replace("*", ""))));
            }

            files = filesList.ToArray();
        }
        else
        {
            files = Directory.GetFiles(dir).Where(Key => Key.EndsWith(_searchPattern.Replace("*", ""))).ToArray();
        }

        foreach (string filePath in files)
        {
            GameObject fileButtonObject = Instantiate(prefab_FileButton, content);

            fileButtonObject.GetComponentInChildren<Text>().text = Path.GetFileName(filePath);
            // Save mode adds no listener to file buttons. The name that is saved comes from
            // fileText, which SaveFileDialog fills.
            if (!isSaveFileDialog)
            {
                fileButtonObject.GetComponentInChildren<Button>().onClick.AddListener(() =>
                {
                    _selectedFilePath = filePath;
                    // Picking a file is what enables the select button, which Browse disabled, so
                    // OnSelectClick then receives a non-null path.
                    selectButton.interactable = true;
                    fileText.text = Path.GetFileName(filePath);
                });
            }
        }
    }

    void Update()
    {
    }

    public void OnBackClick()
    {
        // At a root, GetParent returns null and reading FullName throws. The empty catch leaves
        // the current listing as it is.
        try { loadDirectory(Directory.GetParent(currentDirectory).FullName); }
        catch { }
    }

    public void OnSelectClick()
    {
        _callback(_selectedFilePath);
        gameObject.SetActive(false);
    }

    public void OnSaveClick()
    {
        _callback(Path.Combine(currentDirectory, fileText.text));
        gameObject.SetActive(false);
    }

    public void Browse(string pattern, Action<string> callback)
    {
        gameObject.SetActive(true);
        _searchPattern = pattern;
        _callback = callback;
        _selectedFilePath = null;
        selectButton.gameObject.SetActive(true);
        saveButton.gameObject.SetActive(false);
        selectButton.interactable = false;
        isSaveFileDialog = false;
        fileText.text = "no file selected...";

        string workingDirectory = "";
        if (Application.platform == RuntimePlatform.Android)
        {
            workingDirectory = AppCanvas.GetAndroidInternalFilesDir();
        }
        else
        {
            workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        loadDirectory(workingDirectory);
    }

    public void SaveFileDialog(string filename, Action<string> callback)
    {
        // On WebGL no panel appears, and the callback runs at once with a path in the temporary
        // cache folder.
        if (Application.platform == RuntimePlatform.WebGLPlayer)
        {
            string path = Path.Combine(Application.temporaryCachePath, filename);
            callback(path);
            return;
        }

        gameObject.SetActive(true);

        // For "scene.obj", the extension ".obj" is trimmed to "obj", which gives the pattern
        // "*.obj".
        _searchPattern = "*." + Path.GetExtension(filename).Trim('.');
        _callback = callback;
        _selectedFilePath = null;
        selectButton.gameObject.SetActive(false);
        saveButton.gameObject.SetActive(true);
        selectButton.interactable = false;
        isSaveFileDialog = true;
        fileText.text = filename;

        string workingDirectory = "";
        if (Application.platform == RuntimePlatform.Android)
        {
            workingDirectory = AppCanvas.GetAndroidInternalFilesDir();
        }
        else
        {
            workingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        }

        loadDirectory(workingDirectory);
    }
}
