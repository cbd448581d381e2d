namespace CruiseControlMigrationUI.Utils;

// ReSharper disable once InconsistentNaming
public static class Application
{
    // I know this maps to the table in the AdminServiceDb, but I want to
    // encapsulate it a little bit better here.
    public static readonly int CruiseControlUWP = 1;

    // I know this maps to the table in the AdminServiceDb, but I want to
    // encapsulate it a little bit better here.
    // ReSharper disable once InconsistentNaming
    public static readonly int CruiseControlAndroid = 2;

    // I know this maps to the table in the AdminServiceDb, but I want to
    // encapsulate it a little bit better here.
    // ReSharper disable once InconsistentNaming
    public static readonly int OnPointAndroid = 3;
}
