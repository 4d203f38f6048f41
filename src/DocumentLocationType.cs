/**
 * Where a document is placed.
 */
public enum DocumentLocationType
{
    /// <summary>
    /// None is the zero value, so an unplaced document is the default.
    /// </summary>
    None,
    GeoCoordinates,
    Model
}
