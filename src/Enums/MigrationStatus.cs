namespace CruiseControlMigrationUI.Enums;

/// <summary>
/// The codes of Migration.Status. Each code a run can reach is shown by one of the visibility
/// converters: 1, 13 and 14 active; 2 error; 3 ready to migrate; 4 not installed; 5 not needed;
/// 7 additional space required; 10 complete; 11, 12 and 15 copying files.
/// </summary>
public static class MigrationStatus
{
    public const int Start = 1;
    public const int Error = 2;
    public const int Found = 3;
    public const int NotFound = 4;
    public const int NoUpgradeRequired = 5;
    public const int InsufficientSpace = 7;
    public const int Complete = 10;
    public const int BackingUpLocalState = 11;
    public const int StepOne = 12;
    public const int Running = 13;
    public const int StepTwo = 13;
    public const int DownloadingUpgrade = 14;
    public const int StepThree = 14;
    public const int StepFour = 15;
}
