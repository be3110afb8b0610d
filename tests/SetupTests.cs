/*
 * Runs OpenCodeAddOnSetup.Install in a separate AppDomain whose base directory is a made-up setup
 * folder, with XDG_CONFIG_HOME pointing at a temp config folder. The cases check where the server
 * address comes from, either an included opencode-server.txt or the client's server-defaults.ini.
 * They also check what lands in the plugin folder, what survives a reinstall, and which conditions
 * refuse without writing.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

public class SetupTests : IDisposable {
    /// <summary>
    /// Files the add-on folder must hold. Each is written with its own name as content.
    /// </summary>
    private static readonly string[] Payload = { "package.json", "gui-experimental.cjs", "preload.cjs", "model-provider.mjs", "OpenCode Connect.exe" };
    private readonly string root = Harness.Temp();
    private readonly string client, setup, included, config, active;

    // The add-on ZIP extracted into the Windows client's folder, and a new user's config folder.
    public SetupTests() {
        client = Path.Combine(root, "client");
        setup = Path.Combine(client, "setup");
        Directory.CreateDirectory(Path.Combine(setup, "ai-server-desktop"));
        foreach (string file in Payload) File.WriteAllText(Path.Combine(setup, "ai-server-desktop", file), file);
        included = Path.Combine(setup, "opencode-server.txt");
        config = Path.Combine(root, "config");
        active = Path.Combine(config, "opencode", "plugins", "ai-server-desktop");
        // Moves the config root under root, so the installed plugin folder is created there.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(root, true);
    }

    // Install as OpenCodeAddOnSetup.exe in the setup folder runs it: that folder is its base directory.
    private string Install() {
        // ApplicationBase gives the loaded setup code the setup folder as its base directory.
        // Unloading afterwards discards the loaded assembly, so each call starts fresh.
        AppDomain domain = AppDomain.CreateDomain("setup", null, new AppDomainSetup { ApplicationBase = setup + Path.DirectorySeparatorChar });
        try {
            Installer installer = (Installer)domain.CreateInstanceFromAndUnwrap(typeof(Installer).Assembly.Location, typeof(Installer).FullName);
            return installer.Run(Harness.Setup.Location);
        } finally { AppDomain.Unload(domain); }
    }

    /// <summary>
    /// Created inside the setup domain and called across it through a proxy, hence
    /// MarshalByRefObject. Run returns a refusal's message, or null on success.
    /// </summary>
    public sealed class Installer : MarshalByRefObject {
        public string Run(string exe) {
            // Invoke wraps a thrown exception in TargetInvocationException, and its inner message
            // is the refusal text.
            try { Assembly.LoadFrom(exe).GetType("OpenCodeAddOnSetup").GetMethod("Install", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
            catch (TargetInvocationException error) { return error.InnerException.Message; }
            return null;
        }
    }

    private string Installed(string file) { return File.ReadAllText(Path.Combine(active, file)); }

    [Fact]
    public void InstallsWithTheIncludedAddress() {
        File.WriteAllText(included, "https://ai.example.test/\n");
        Assert.Null(Install());
        Assert.Equal(Payload.Concat(new[] { "opencode-server.txt", ".ai-server-addon" }).OrderBy(name => name),
            Directory.GetFiles(active).Select(Path.GetFileName).OrderBy(name => name));
        // The installed address loses the included one's trailing slash but keeps a newline at the
        // end.
        Assert.Equal("https://ai.example.test\n", Installed("opencode-server.txt"));
    }

    [Fact]
    public void InstallsWithTheClientsPrimaryServer() {
        File.WriteAllText(Path.Combine(client, "server-defaults.ini"), "[Servers]\nPrimaryServer=ai.example.test\n");
        Assert.Null(Install());
        // A bare PrimaryServer host becomes an https address with port 4443.
        Assert.Equal("https://ai.example.test:4443\n", Installed("opencode-server.txt"));
    }

    [Fact]
    public void ReinstallReplacesItsCopyAndKeepsTheRemoteProfile() {
        File.WriteAllText(included, "https://ai.example.test/");
        Assert.Null(Install());
        // opencode-remote.json is kept across a reinstall unless the setup folder ships its own
        // copy.
        File.WriteAllText(Path.Combine(active, "opencode-remote.json"), "{\"old\":1}");
        File.WriteAllText(Path.Combine(setup, "ai-server-desktop", "preload.cjs"), "new");
        Assert.Null(Install());
        Assert.Equal("new", Installed("preload.cjs"));
        Assert.Equal("{\"old\":1}", Installed("opencode-remote.json"));
        File.WriteAllText(Path.Combine(setup, "opencode-remote.json"), "{\"bundled\":1}");
        Assert.Null(Install());
        Assert.Equal("{\"bundled\":1}", Installed("opencode-remote.json"));
        // Nothing but plugins is created under the opencode config folder.
        Assert.Equal(new[] { "plugins" }, Directory.GetFileSystemEntries(Path.Combine(config, "opencode")).Select(Path.GetFileName));
    }

    [Fact]
    public void RefusesWithoutInstalling() {
        // Each refusal is checked in turn, and none of them may create the config folder.
        File.WriteAllText(Path.Combine(client, "server-defaults.ini"), "PrimaryServer=not a host\n");
        Assert.Equal("The Windows Client setup does not have a valid AI Server address.", Install());
        File.WriteAllText(included, "http://ai.example.test/");
        Assert.Equal("The included AI Server address is invalid.", Install());
        File.WriteAllText(included, "https://ai.example.test/");
        File.Delete(Path.Combine(setup, "ai-server-desktop", "preload.cjs"));
        Assert.Equal("Extract the entire AI Server add-on ZIP first.", Install());
        Assert.False(Directory.Exists(config));

        File.WriteAllText(Path.Combine(setup, "ai-server-desktop", "preload.cjs"), "");
        // A pre-existing plugin folder holding other files is left exactly as it was.
        Directory.CreateDirectory(active);
        File.WriteAllText(Path.Combine(active, "mine.txt"), "mine");
        Assert.Equal("An existing AI Server plugin folder was preserved. Move it aside before installing this add-on.", Install());
        Assert.Equal(new[] { "mine.txt" }, Directory.GetFileSystemEntries(active).Select(Path.GetFileName));

        string plugins = Path.GetDirectoryName(active), elsewhere = Directory.CreateDirectory(Path.Combine(root, "elsewhere")).FullName;
        Directory.Delete(plugins, true);
        // plugins becomes a symbolic link to elsewhere; install must refuse and write nothing
        // through it.
        Assert.Equal(0, Harness.Run("ln", "-s \"" + elsewhere + "\" \"" + plugins + "\""));
        Assert.Equal("An OpenCode plugin folder redirected through a link was preserved.", Install());
        Assert.Empty(Directory.GetFileSystemEntries(elsewhere));
    }
}
