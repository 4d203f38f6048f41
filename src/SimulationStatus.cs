/**
 * The state of a product at a date of the 4D simulation.
 */
public enum SimulationStatus
{
    /// <summary>
    /// Hidden is the zero value, so an unset product status hides it.
    /// </summary>
    Hidden,
    InProgress,
    Visible
}
