/**
 * The role of a user in a project.
 */
public enum Role
{
    /// <summary>
    /// OwnerOrSupervision is the zero value, so a share with no role set gets it.
    /// </summary>
    OwnerOrSupervision,
    Contractor,
    Planner
}
