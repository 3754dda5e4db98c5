using GalvoLor.Launcher.Core;
using GalvoLor.Shared;
using GalvoLor.Stub;

namespace GalvoLor.Tests;

/// <summary>The stand-in hub and relay on free loopback ports, over a copy of the sample data whose
/// builds get a generated 3 MiB file that differs between 1.0 and 1.1 only in its last 100 KiB.</summary>
public sealed class HubFixture : IAsyncLifetime
{
    public const string Game = "unparteiisch";
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "galvolor-hub-" + Guid.NewGuid().ToString("N"));
    public StubServer Server { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var sample = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(sample, "stubs", "sample-data"))) sample = Path.GetDirectoryName(sample)!;
        sample = Path.Combine(sample, "stubs", "sample-data");
        var data = Path.Combine(Root, "data");
        foreach (var f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(data, Path.GetRelativePath(sample, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        var pak = new byte[3 << 20];
        new Random(7).NextBytes(pak);
        await File.WriteAllBytesAsync(Path.Combine(data, "builds", Game, "1.0", "Content", "data.pak"), pak);
        new Random(8).NextBytes(pak.AsSpan(pak.Length - (100 << 10)));
        await File.WriteAllBytesAsync(Path.Combine(data, "builds", Game, "1.1", "Content", "data.pak"), pak);
        Server = await StubServer.StartAsync(new StubOptions(data, "http://127.0.0.1:0", 0, "localhost", Path.Combine(Root, "state")));
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(Root, true);
    }

    public string NewDir(string name) => Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);

    /// <summary>The code of the newest mail to this address (its last line).</summary>
    public string MailCode(string email) =>
        File.ReadAllLines(Directory.GetFiles(Server.Outbox, "*-" + email + ".txt").Order().Last()).Last(l => l.Length > 0);

    /// <summary>Sign-up, mail code and sign-in, as AuthView does them; an account that another test
    /// made already only signs in.</summary>
    public async Task<LauncherClient> SignUpAsync(string email, string name)
    {
        var c = new LauncherClient(Server.BaseUrl);
        try
        {
            await c.RegisterAsync(email, "secret-pass", name, "en");
            await c.VerifyEmailAsync(MailCode(email));
        }
        catch (HubApiException e) when (e.Code == "email-taken") { }
        var login = await c.LoginAsync(email, "secret-pass", null);
        Assert.NotNull(login.Token);
        return c;
    }

    /// <summary>Installs a channel as the launcher does: manifest, then the install engine.</summary>
    public static async Task<(InstallResult Result, InstalledState State)> InstallAsync(LauncherClient c, string dir, string channel, bool repair = false)
    {
        var m = await c.ManifestAsync(Game, channel);
        var result = await new InstallEngine(c.Api).InstallAsync(dir, m.BuildId.ToString(), m.Channel, m.Manifest, null, CancellationToken.None, repair);
        var state = InstallEngine.LoadState(dir)!;
        // The engine writes files for Windows, where no execute bit exists; the stand-in game is a script.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(Path.Combine(dir, state.Manifest.Executable), (UnixFileMode)0b111_101_101);
        return (result, state);
    }
}

[CollectionDefinition("hub")]
public sealed class HubCollection : ICollectionFixture<HubFixture>;
