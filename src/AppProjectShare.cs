using System;

/**
 * The permissions and the role of a user in a shared project.
 */
[Serializable]
public class AppProjectShare
{
    public string ProjectID { get; set; }
    public string EMail { get; set; }
    public string ContractNo { get; set; }
    /// <summary>
    /// Each area has its own permission; all default to None, and UserRole to OwnerOrSupervision,
    /// the zero values.
    /// </summary>
    public Permission ModelPermission { get; set; }
    public Permission CommentsPermission { get; set; }
    public Permission PhotosPermission { get; set; }
    public Permission ReportsPermission { get; set; }
    public Permission BcfPermission { get; set; }
    public Permission SettingsPermission { get; set; }
    public Role UserRole { get; set; }
}
