/**
 * The access a user has to an area of a project.
 */
public enum Permission
{
    /// <summary>
    /// None is the zero value, so any unset permission grants no access.
    /// </summary>
    None,
    Read,
    Write
}
