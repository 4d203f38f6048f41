/**
 * What a tap on the model does.
 */
public enum ModelViewerSelectionMode
{
    /// <summary>
    /// Info is the zero value and thus the default tap mode.
    /// </summary>
    Info,
    Hide,
    Clip
}
