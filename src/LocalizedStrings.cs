/*
 * Provides a scene-wide table of two-language UI strings, each an LString filled in through the
 * Unity inspector and reached through the static current instance. Static helpers map the
 * Qualification and AppReportStatus enums to their labels by reading current, so an instance must
 * have run Awake before they are called. LString picks German or English text from the device's
 * system language each time ToString is called.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/********************************************************************/
/***                       Localized Strings                      ***/
/********************************************************************/

public class LocalizedStrings : MonoBehaviour
{
    /// <summary>
    /// Assigned in both Awake and Start; with several instances the last one to run wins.
    /// </summary>
    public static LocalizedStrings current { get; private set; }

    /// <summary>
    /// Each field is created up front, so a field left unset in the inspector still yields an
    /// LString rather than null.
    /// </summary>
    [SerializeField] public LString NoServerConnection = new LString();
    [SerializeField] public LString Loader_Syncing = new LString();
    [SerializeField] public LString ModelButton = new LString();

    [SerializeField] public LString ProjectStatus_NoFile = new LString();
    [SerializeField] public LString ProjectStatus_InProgress = new LString();
    [SerializeField] public LString ProjectStatus_ConversionError = new LString();
    [SerializeField] public LString ProjectStatus_Ready = new LString();
    [SerializeField] public LString ProjectInfo_LicenseInfo = new LString();
    [SerializeField] public LString ProjectInfo_SharedInfo = new LString();

    [SerializeField] public LString PurchaseLicense_CreateNew = new LString();
    [SerializeField] public LString PurchaseLicense_Upgrade = new LString();
    [SerializeField] public LString PurchaseLicense_Renew = new LString();

    [SerializeField] public LString Permission_Denied = new LString();
    [SerializeField] public LString Desktop_NewProject = new LString();

    /// <summary>
    /// One label per Qualification value read by GetQualificationString, plus Qualification_Other,
    /// which also serves as the fallback for any value not listed there.
    /// </summary>
    [SerializeField] public LString Qualification_SkilledWorker = new LString();
    [SerializeField] public LString Qualification_LeadWorker = new LString();
    [SerializeField] public LString Qualification_Foreman = new LString();
    [SerializeField] public LString Qualification_UnskilledWorker = new LString();
    [SerializeField] public LString Qualification_MachineOperator = new LString();
    [SerializeField] public LString Qualification_Driver = new LString();
    [SerializeField] public LString Qualification_SiteManager = new LString();
    [SerializeField] public LString Qualification_BusinessManager = new LString();
    [SerializeField] public LString Qualification_ProjectManager = new LString();
    [SerializeField] public LString Qualification_ProjectEngineer = new LString();
    [SerializeField] public LString Qualification_Architect = new LString();
    [SerializeField] public LString Qualification_TechnicalEmployee = new LString();
    [SerializeField] public LString Qualification_Backoffice = new LString();
    [SerializeField] public LString Qualification_Other = new LString();

    [SerializeField] public LString Label_Report_General = new LString();
    [SerializeField] public LString Label_Report_Project = new LString();
    [SerializeField] public LString Label_Report_Address = new LString();
    [SerializeField] public LString Label_Report_Owner = new LString();
    [SerializeField] public LString Label_Report_Weather = new LString();
    [SerializeField] public LString Label_Report_ProjectManager = new LString();
    [SerializeField] public LString Label_Report_SiteManager = new LString();
    [SerializeField] public LString Label_Report_Worker = new LString();
    [SerializeField] public LString Label_Report_Equipment = new LString();
    [SerializeField] public LString Label_Report_Activities = new LString();
    [SerializeField] public LString Label_Report_Obstructions = new LString();
    [SerializeField] public LString Label_Report_SpecialEvents = new LString();
    [SerializeField] public LString Label_Report_WorkChanges = new LString();
    [SerializeField] public LString Label_Report_Pictures = new LString();
    [SerializeField] public LString Label_Report_CreatedBy = new LString();
    [SerializeField] public LString Label_Report_ConfirmedBy = new LString();

    /// <summary>
    /// Open, Rejected and Confirmed are read by GetReportStatusString; the All label is not read
    /// anywhere in this class.
    /// </summary>
    [SerializeField] public LString Label_ReportStatus_Open = new LString();
    [SerializeField] public LString Label_ReportStatus_Rejected = new LString();
    [SerializeField] public LString Label_ReportStatus_Confirmed = new LString();
    [SerializeField] public LString Label_ReportStatus_All = new LString();

    /// <summary>
    /// The weather labels are not read by the helpers in this class and are reached directly
    /// through current.
    /// </summary>
    [SerializeField] public LString Weather_Temperature = new LString();
    [SerializeField] public LString Weather_Sunny = new LString();
    [SerializeField] public LString Weather_Rain = new LString();
    [SerializeField] public LString Weather_Frost = new LString();
    [SerializeField] public LString Weather_Wind = new LString();
    [SerializeField] public LString Weather_Snow = new LString();
    [SerializeField] public LString Question_RemoveElement = new LString();

    private void Awake()
    {
        current = this;
    }

     private void Start()
     {
        current = this;
    }

    /// <summary>
    /// Returns the label for a qualification in the current system language. Every named value
    /// except Other has its own case; Other and any other value, including a number cast to the
    /// enum, fall to the default label. Example: Qualification.Driver returns
    /// current.Qualification_Driver in German on a German system and in English otherwise.
    /// </summary>
    public static string GetQualificationString(Qualification qualification)
    {
        switch (qualification)
        {
            case Qualification.SkilledWorker:       return current.Qualification_SkilledWorker.ToString();
            case Qualification.UnskilledWorker:     return current.Qualification_UnskilledWorker.ToString();
            case Qualification.MachineOperator:     return current.Qualification_MachineOperator.ToString();
            case Qualification.Driver:              return current.Qualification_Driver.ToString();
            case Qualification.Foreman:             return current.Qualification_Foreman.ToString();
            case Qualification.LeadWorker:          return current.Qualification_LeadWorker.ToString();
            case Qualification.SiteManager:         return current.Qualification_SiteManager.ToString();
            case Qualification.BusinessManager:     return current.Qualification_BusinessManager.ToString();
            case Qualification.ProjectManager:      return current.Qualification_ProjectManager.ToString();
            case Qualification.ProjectEngineer:     return current.Qualification_ProjectEngineer.ToString();
            case Qualification.Architect:           return current.Qualification_Architect.ToString();
            case Qualification.TechnicalEmployee:   return current.Qualification_TechnicalEmployee.ToString();
            case Qualification.Backoffice:          return current.Qualification_Backoffice.ToString();
            default:                                return current.Qualification_Other.ToString();
        }
    }

    /// <summary>
    /// Maps a report status to its label. Only Open and Rejected are matched explicitly; every
    /// other value returns the Confirmed label, so adding a status means adding a case here.
    /// </summary>
    public static string GetReportStatusString(AppReportStatus status)
    {
        switch (status)
        {
            case AppReportStatus.Open:      return current.Label_ReportStatus_Open.ToString();
            case AppReportStatus.Rejected:  return current.Label_ReportStatus_Rejected.ToString();
            default:                        return current.Label_ReportStatus_Confirmed.ToString();

        }
    }
}

/// <summary>
/// Holds one text in two languages; Serializable lets Unity store it inside LocalizedStrings and
/// show both fields in the inspector.
/// </summary>
[Serializable]
public class LString
{
    /// <summary>
    /// Multiline(2) gives each text a two-line box in the inspector.
    /// </summary>
    [Multiline(2)] public string english;
    [Multiline(2)] public string german;

    public override string ToString()
    {
        // The language is read on every call, so no choice is cached. Any system language other
        // than German, including unknown, gets the English text, and a German system gets the
        // German field even when it is empty, unlike TextLocalizer, which keeps its default text
        // in that case.
        if (Application.systemLanguage == SystemLanguage.German)
            return german;
        else
            return english;
    }
}
