/**
 * The qualification of workers in a daily report.
 */
public enum Qualification
{
    /// <summary>
    /// SkilledWorker is the zero value and what an unset qualification reads as.
    /// </summary>
    SkilledWorker,
    LeadWorker,
    Foreman,
    UnskilledWorker,
    MachineOperator,
    Driver,
    SiteManager,
    BusinessManager,
    ProjectManager,
    ProjectEngineer,
    Architect,
    TechnicalEmployee,
    Backoffice,
    Other
}
