/**
 * The kind of a BCF value list entry.
 */
public enum BcfValueType
{
    /// <summary>
    /// Type is the zero value and what an unset entry kind reads as.
    /// </summary>
    Type,
    Status,
    Priority,
    Stage,
    Label
}
