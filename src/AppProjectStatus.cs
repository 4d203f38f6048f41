/**
 * The state of a project's model.
 */
public enum AppProjectStatus
{
    /// <summary>
    /// NoFileUploaded is the zero value, so a new project starts in it.
    /// </summary>
    NoFileUploaded,
    ConversionInProgress,
    ConversionError,
    Ready
}
