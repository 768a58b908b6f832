namespace NG.Launcher.Tests;

/// <summary>One stand-in (stubs/NgPortal) for the whole test run, on 127.0.0.1, with NG_PORTAL
/// pointing the launcher at it. Tests that talk HTTP read <see cref="Url"/> first.</summary>
public static class Portal
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "ng-portal-" + Guid.NewGuid().ToString("N"));

    static readonly Lazy<string> Started = new(() =>
    {
        var url = NgPortal.Server.Address(NgPortal.Server.Start(Root));
        Environment.SetEnvironmentVariable("NG_PORTAL", url);
        return url;
    });

    public static string Url => Started.Value;
}
