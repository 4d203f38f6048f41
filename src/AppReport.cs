using System;
using System.Collections.Generic;

/**
 * This class contains a report about tasks, weather info, and workers for a BimProject at a specific date.
 */
[Serializable]
public class AppReport
{
    /**
     * This constructor already sets the initial date to the current date.
     */
    public AppReport()
    {
    }

    /// <summary>
    /// The initializer gives every new report its own GUID string. IDs only repeat if one is
    /// assigned explicitly.
    /// </summary>
    public string ID { get; set; } = Guid.NewGuid().ToString();
    public string CreatedBy { get; set; }
    public DateTime CreatedDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Date is the report day with the time cut to midnight. CreatedDate keeps the full local time
    /// of construction.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Now.Date;
    public int Number { get; set; }

    // E-Mail
    public List<string> EMailRecipients { get; set; } = new List<string>();

    // Persons
    public string ProjectManager { get; set; }
    public string SiteManager { get; set; }

    // Status
    public string AuthorSignature { get; set; }
    public string ConfirmationSignature { get; set; }
    public string StatusBy { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue until a status date is assigned.
    /// </summary>
    public DateTime StatusDate { get; set; } = DateTime.MinValue;
    public string StatusReason { get; set; }
    public AppReportStatus Status { get; set; }

    // Workers
    public List<AppReportWorker> Workers { get; set; } = new List<AppReportWorker>();

    // Equipment
    public List<AppReportEquipment> Equipment { get; set; } = new List<AppReportEquipment>();

    // Activities
    public List<AppReportActivity> Activities { get; set; } = new List<AppReportActivity>();

    // Weather
    public bool WeatherSunny { get; set; }
    public bool WeatherRain { get; set; }
    public bool WeatherFrost { get; set; }
    public bool WeatherWind { get; set; }
    public bool WeatherSnow { get; set; }
    public string WeatherOther { get; set; }
    public int WeatherTemperatureMin { get; set; }
    public int WeatherTemperatureMax { get; set; }

    // Obstructions
    public List<string> Obstructions { get; set; } = new List<string>();

    // Special events
    public List<string> SpecialEvents { get; set; } = new List<string>();

    // Work changes
    public List<string> WorkChanges { get; set; } = new List<string>();

    // Image files
    public List<string> Pictures { get; set; } = new List<string>();

    /**
     * Returns all specified e-mail recipients combined into a single string separated by commas.
     */
    public string GetRecipientsString()
    {
        // Example: a list holding "a" and "b" gives "a, b". An empty list gives an empty string.
        return string.Join(", ", EMailRecipients);
    }

    /**
     * Splits the given string into a list of e-mail recipients.
     */
    public void SetRecipientsString(string recipientsString)
    {
        // The list is cleared first, so a null or empty input leaves no recipients rather than
        // keeping the old ones.
        EMailRecipients.Clear();

        if (string.IsNullOrEmpty(recipientsString))
        {
            // Nothing to do
            return;
        }

        // Commas and semicolons both separate entries, and only empty pieces are dropped. "a;
        // b,,c" gives "a", "b", "c", but "a, ;b" also yields an empty string from the
        // whitespace-only piece after trimming.
        var split = recipientsString.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var s in split)
        {
            EMailRecipients.Add(s.Trim());
        }
    }
}
