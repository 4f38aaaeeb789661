namespace LorraVia.Platform;

/// <summary>The name people see for the app, in one place so the Start menu and Windows agree.</summary>
public static class AppIdentity
{
    public const string DisplayName = "LorraVia";
}
