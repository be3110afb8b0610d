/*
 * Installs an add-on into OpenCode's per-user plugin folder. Main runs Install and shows either a
 * success dialog or the exception message. Install first settles the server address, taken from an
 * included text file or found by ReadClientServer, and accepts only a bare https origin. It then
 * checks the bundle, refuses link-redirected folders and plugin folders lacking its marker file,
 * builds the new folder in a staging directory, and swaps it in behind a backup that is restored
 * if the swap fails.
 */
using System;
using System.IO;
using System.Windows.Forms;

internal static class OpenCodeAddOnSetup {
    const string Plugin = "ai-server-desktop";
    static readonly string[] Files = new string[] {
        "package.json", "gui-experimental.cjs", "preload.cjs",
        "model-provider.mjs",
        "OpenCode Connect.exe"
    };
    [STAThread] static void Main() {
        Application.EnableVisualStyles();
        try {
            Install();
            MessageBox.Show(
                "After saving your work, fully close and reopen OpenCode to load the add-on. Live stats follows the session you are viewing, including local projects and subagents.",
                "AI Server add-on installed", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        } catch (Exception ex) {
            MessageBox.Show(ex.Message, "AI Server add-on",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    static void Install() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        string source = Path.Combine(folder, Plugin);
        string included = Path.Combine(folder, "opencode-server.txt");
        string tunnel = Path.Combine(folder, "opencode-remote.json");
        bool hasIncludedServer = File.Exists(included);
        // The 512-byte cap is checked before the file is read, so an oversized file is rejected
        // without loading it.
        if (hasIncludedServer && new FileInfo(included).Length > 512L)
            throw new InvalidOperationException("The included AI Server address is invalid.");
        string server = hasIncludedServer ? File.ReadAllText(included).Trim() : ReadClientServer(folder);
        Uri serverUri;
        if (!Uri.TryCreate(server, UriKind.Absolute, out serverUri) || serverUri.Scheme != "https" ||
            serverUri.AbsolutePath != "/" || serverUri.UserInfo != "" || serverUri.Query != "" ||
            serverUri.Fragment != "")
            throw new InvalidOperationException("The included AI Server address is invalid.");
        foreach (string file in Files) {
            if (!File.Exists(Path.Combine(source, file)))
                throw new InvalidOperationException("Extract the entire AI Server add-on ZIP first.");
        }
        string xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // When XDG_CONFIG_HOME is unset or blank, the config root falls back to the .config folder
        // in the user profile.
        if (string.IsNullOrWhiteSpace(xdg)) xdg = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.UserProfile), ".config");
        string config = Path.GetFullPath(Path.Combine(xdg, "opencode"));
        string plugins = Path.Combine(config, "plugins");
        string active = Path.Combine(plugins, Plugin);
        Directory.CreateDirectory(plugins);
        // The folders are checked after creation, so a config or plugins folder that is a symlink
        // or junction stops the install.
        RequireDirectory(config); RequireDirectory(plugins);
        if (Directory.Exists(active)) { RequireDirectory(active);
            // The marker is written below during staging, so an existing folder without it is
            // treated as someone else's and left untouched.
            if (!File.Exists(Path.Combine(active, ".ai-server-addon")))
                throw new InvalidOperationException("An existing AI Server plugin folder was preserved. Move it aside before installing this add-on.");
        }
        // The "N" format gives 32 hex digits without hyphens, so the staging and backup names are
        // unique for each run.
        string id = Guid.NewGuid().ToString("N");
        string staging = Path.Combine(config, ".ai-server-addon-" + id);
        string backup = Path.Combine(config, ".ai-server-addon-backup-" + id);
        Directory.CreateDirectory(staging);
        // The finally at the end removes staging on every outcome. After a successful move it no
        // longer exists, so the cleanup does nothing.
        try {
            foreach (string file in Files)
                File.Copy(Path.Combine(source, file), Path.Combine(staging, file));
            // A profile shipped beside the installer wins. Otherwise the one from the current
            // install is carried over.
            if (File.Exists(tunnel)) {
                if (new FileInfo(tunnel).Length > 512L) throw new InvalidOperationException("The remote AI Server profile is invalid.");
                File.Copy(tunnel, Path.Combine(staging, "opencode-remote.json"));
            } else if (File.Exists(Path.Combine(active, "opencode-remote.json"))) {
                File.Copy(Path.Combine(active, "opencode-remote.json"), Path.Combine(staging, "opencode-remote.json"));
            }
            File.WriteAllText(Path.Combine(staging, "opencode-server.txt"), serverUri.GetLeftPart(UriPartial.Authority) + "\n");
            File.WriteAllText(Path.Combine(staging, ".ai-server-addon"), "1\n");
            bool hadActive = Directory.Exists(active);
            // Directory.Move fails if the target exists, so the live folder must be moved aside
            // before staging can take its name.
            if (hadActive) Directory.Move(active, backup);
            try { Directory.Move(staging, active); }
            catch { if (hadActive) Directory.Move(backup, active); throw; }
            if (hadActive) {
                // Only files this installer writes are deleted. The backup folder is removed only
                // when nothing else is left in it.
                foreach (string file in Files) File.Delete(Path.Combine(backup, file));
                File.Delete(Path.Combine(backup, "opencode-server.txt"));
                File.Delete(Path.Combine(backup, "opencode-remote.json"));
                File.Delete(Path.Combine(backup, ".ai-server-addon"));
                if (Directory.GetFileSystemEntries(backup).Length == 0) Directory.Delete(backup);
            }
        } finally { if (Directory.Exists(staging)) { foreach (string file in Directory.GetFiles(staging)) File.Delete(file); Directory.Delete(staging); } }
    }
    static string ReadClientServer(string baseFolder) {
        string defaults = Path.Combine(baseFolder, "server-defaults.ini");
        if (!File.Exists(defaults)) {
            // BaseDirectory ends with a separator. Without trimming it, GetParent would return the
            // same folder instead of its parent.
            DirectoryInfo parent = Directory.GetParent(baseFolder.TrimEnd(Path.DirectorySeparatorChar));
            if (parent != null) defaults = Path.Combine(parent.FullName, "server-defaults.ini");
        }
        if (!File.Exists(defaults) || new FileInfo(defaults).Length > 65536L)
            throw new InvalidOperationException("Download Windows Client from your AI Server dashboard and extract the OpenCode add-on inside that folder.");
        foreach (string raw in File.ReadLines(defaults)) {
            // The key match ignores case, and the first PrimaryServer line decides the result.
            if (!raw.StartsWith("PrimaryServer=", StringComparison.OrdinalIgnoreCase)) continue;
            string host = raw.Substring("PrimaryServer=".Length).Trim();
            // An unusable host breaks out of the loop and reaches the throw below.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown) break;
            return new UriBuilder("https", host, 4443).Uri.AbsoluteUri;
        }
        throw new InvalidOperationException("The Windows Client setup does not have a valid AI Server address.");
    }
    /// <summary>
    /// Rejects reparse points such as symlinks and junctions. GetAttributes throws if the folder is
    /// missing.
    /// </summary>
    static void RequireDirectory(string folder) {
        if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("An OpenCode plugin folder redirected through a link was preserved.");
    }
}
