/*
 * Fills content with one "ID: Name" button per task of the project's schedule; a button, or Cancel
 * with null, hides the dialog and passes that task to the callback of the last ShowDialog.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/**
 * Lets the user choose a task of the project's schedule; cancelling hands back null.
 */
public class TaskSelectDialog : MonoBehaviour
{
    public Transform content;
    public GameObject taskButtonPrefab;

    private Action<AppTask> callback;

    public void ShowDialog(AppProject project, Action<AppTask> _callback)
    {
        callback = _callback;
        gameObject.SetActive(true);

        foreach (Transform child in content)
        {
            Destroy(child.gameObject);
        }

        foreach (AppTask task in AppData.LoadSchedule(project).Tasks)
        {
            GameObject button = Instantiate(taskButtonPrefab, content);
            button.GetComponentInChildren<Text>().text = string.Format("{0}: {1}", task.ID, task.Name);
            // Each loop pass has its own task variable, so every listener captures its own task.
            button.GetComponent<Button>().onClick.AddListener(() => select(task));
        }
    }

    public void OnClick_Cancel()
    {
        select(null);
    }

    private void select(AppTask task)
    {
        gameObject.SetActive(false);
        callback(task);
    }
}
