using System;
using System.Collections.Generic;

/**
 * A user of the service, identified by the e-mail and the SHA-256 hash of the password;
 * on registration it carries the code that the service mailed.
 */
[Serializable]
public class AppUser
{
    public string EMail { get; set; }
    public string PasswordHash { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Starts empty rather than null, and may hold several tokens for one user.
    /// </summary>
    public List<string> MobileTokens { get; set; } = new List<string>();
    public string RegistrationCode { get; set; }
}
