/**
 * The traffic light status of a comment topic, in the order of the topic popup's dropdown.
 */
public enum TopicStatus
{
    /// <summary>
    /// Red is the zero value, so an unset topic status reads as red.
    /// </summary>
    Red,
    Yellow,
    Green
}
