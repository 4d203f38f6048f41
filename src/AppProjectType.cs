/**
 * The licence type of a project.
 */
public enum AppProjectType
{
    /// <summary>
    /// Basic is the zero value, so an unset licence type reads as Basic.
    /// </summary>
    Basic,
    Professional,
    Premium,
    Unlimited
}
