using System;
using System.Collections.Generic;

/**
 * The projects a user owns or that are shared with the user.
 */
[Serializable]
public class AppProjectList
{
    /// <summary>
    /// Starts empty rather than null, so callers can loop over a fresh list.
    /// </summary>
    public List<AppProject> Projects { get; set; } = new List<AppProject>();
}
