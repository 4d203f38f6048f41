/**
 * Where a photo is placed.
 */
public enum PictureLocationType
{
    /// <summary>
    /// None is the zero value, so an unplaced photo is the default.
    /// </summary>
    None,
    GeoCoordinates,
    Model
}
