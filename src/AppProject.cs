using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/**
 * A project of the service: its licence, the state of its model and the users it is shared with.
 */
[Serializable]
public class AppProject
{
    public string ID { get; set; }
    public string Name { get; set; }
    public AppProjectType Type { get; set; }
    public AppProjectStatus Status { get; set; }
    public string OwnerEMail { get; set; }
    public DateTime LicenseExpirationDate { get; set; }
    public DateTime LastUpdate { get; set; }
    public string ProjectAddress { get; set; }
    public string ProjectOwner { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a new project can be iterated at once.
    /// </summary>
    public List<AppProjectShare> Shares { get; set; } = new List<AppProjectShare>();

    /**
     * Returns the local folder of the project's files, created when missing.
     */
    public string GetFolder()
    {
        // A null ID makes Path.Combine throw; the folder is created as a side effect, even by
        // read-only calls such as DownloadedVersion.
        string folder = Path.Combine(Application.persistentDataPath, "projects", ID);
        if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
        return folder;
    }

    /**
     * Returns the version of the downloaded model, DateTime.MinValue when none was downloaded.
     */
    public DateTime DownloadedVersion()
    {
        string file = Path.Combine(GetFolder(), "project.version");
        if (!File.Exists(file))
            return DateTime.MinValue;
        // The file holds DateTime ticks as decimal text, giving Kind Unspecified; text that is not
        // a whole number makes long.Parse throw.
        return new DateTime(long.Parse(File.ReadAllText(file).Trim()));
    }

    /**
     * Returns the product IDs of the model by the GUIDs of their IFC elements.
     */
    public Dictionary<string, int> GetProductIdTable()
    {
        return PageProject.PropertiesFileReader.ExtractIdTable(Path.Combine(GetFolder(), "data.bin"));
    }
}
