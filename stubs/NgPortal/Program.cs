// NgPortal: a plain stand-in of the NG servers — the NG portal, the NG download server and the
// NG Bohemia (RP) backend — for tests and local runs, bound to 127.0.0.1. It is not those servers:
// it serves a folder and keeps a small in-memory store, enough for the launcher's own code to run.
//   dotnet run --project stubs/NgPortal -- <folder> --urls http://127.0.0.1:5077
// then set NG_PORTAL=http://127.0.0.1:5077 for the launcher.

namespace NgPortal;

public static class Server
{
    /// <summary>Starts the stand-in on <paramref name="url"/> (port 0 = any free port), serving
    /// <paramref name="root"/>; returns the running app (its address: <see cref="Address"/>).</summary>
    public static WebApplication Start(string root, string url = "http://127.0.0.1:0")
    {
        var app = Build(root, []);
        app.Urls.Add(url);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static string Address(this WebApplication app) => app.Urls.First().TrimEnd('/');

    /// <summary>The JSON file <paramref name="path"/> of the folder when it exists, else <paramref name="otherwise"/>.</summary>
    public static IResult FileOr(string path, IResult otherwise) => File.Exists(path) ? Results.File(path, "application/json") : otherwise;

    static WebApplication Build(string root, string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        // a crash report carries a dump of up to 32 MiB and a ticket's upload up to 10 × 8 MiB shots, as base64 in JSON
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 128L << 20);
        var app = builder.Build();
        Directory.CreateDirectory(root);
        // Each part of the stand-in maps its own endpoints.
        Downloads.Map(app, root);
        Portal.Map(app, root);
        BohemiaSupport.Map(app, root);
        Bohemia.Map(app, root);
        RpCrash.Map(app, root);
        Links.Map(app, root);
        Shots.Map(app, root);
        return app;
    }

    public static void Main(string[] args)
    {
        // The folder comes first; the rest (--urls …) goes to the web host.
        var folder = args.Length > 0 && !args[0].StartsWith("--");
        var root = Path.GetFullPath(folder ? args[0] : "portal-data");
        var app = Build(root, folder ? args[1..] : args);
        if (!args.Contains("--urls")) app.Urls.Add("http://127.0.0.1:5077");
        app.Run();
    }
}
