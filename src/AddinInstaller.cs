using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace ObneMex;

// Puts VELTERIO into the current user's Revit add-ins folder, verified, and takes it
// out again when removed.

sealed record InstalledState(int? UserBuild, int? MachineBuild, bool RevitInstalled)
{
    internal bool MachineCopy => MachineBuild is not null;
}

sealed record PackageFile(string Name, string Target, long Size, string Sha256);

sealed record PackageManifest(string Product, int Build, string Version,
                              List<string> Revit, List<PackageFile> Files);

sealed class AddinInstaller
{
    const string Manifest = "GarraTix.addin";
    const string Dll = "GarraTix/GarraTix.dll";

    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    // What is allowed to enter the add-ins folder. Everything else in a package is refused.
    internal static readonly IReadOnlySet<string> Targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "GarraTix/GarraTix.dll",
        "GarraTix/GarraTix.pdb",
        "GarraTix/GarraTix.deps.json",
        "GarraTix/VELTERIO-Rebar-SharedParameters.txt",
        "GarraTix.addin",
    };

    readonly InstallPaths paths;
    readonly Func<bool> revitRunning;
    /// <summary>
    /// One state file per Revit version, so installs for different versions do not overwrite each
    /// other.
    /// </summary>
    string StateFile => Path.Combine(paths.WorkDir, "installed-" + paths.Revit + ".json");

    internal AddinInstaller(InstallPaths paths, Func<bool>? revitRunning = null)
    {
        this.paths = paths;
        // By default, any running process named "Revit" counts as Revit being open.
        this.revitRunning = revitRunning
            ?? (() => Process.GetProcessesByName("Revit").Length > 0);
    }

    internal InstallPaths Paths => paths;

    internal InstalledState Inspect()
    {
        // Only the user copy has a state file; the machine copy relies on the DLL version alone.
        return new InstalledState(BuildIn(paths.UserAddins, StateFile),
                                  BuildIn(paths.MachineAddins, null),
                                  File.Exists(paths.RevitExe));
    }

    // The build of the copy in the given add-ins folder: the version embedded in the DLL,
    // else the state file written at install time. Null when no copy is there, 0 when a
    // copy is there but its version is not known.
    static int? BuildIn(string addins, string? state)
    {
        string dll = Full(addins, Dll);
        // A copy counts only when both the .addin manifest and the DLL are present.
        if (!File.Exists(Full(addins, Manifest)) || !File.Exists(dll)) return null;
        try
        {
            int built = FileVersionInfo.GetVersionInfo(dll).FileBuildPart;
            if (built > 0) return built;
        }
        catch (IOException) { }
        try
        {
            if (state is not null && File.Exists(state))
                return JsonSerializer.Deserialize<PackageManifest>(File.ReadAllText(state), Json)?.Build;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return 0; // on disk, its version nowhere — the honest "we do not know".
    }

    // The whole transaction: verify the package, back up the current copy, copy in what
    // the package says, check what arrived, and either keep the new copy or put the
    // backup back.
    internal PackageManifest Install(string zipPath, string sha256, int build,
                                     IProgress<string>? step = null)
    {
        step?.Report("Checking the download");
        if (!string.Equals(Hash(zipPath), sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new HubException("BAD_PACKAGE",
                "The download is damaged (its checksum does not match). Please try again.");
        }

        string staging = Path.Combine(paths.WorkDir, "staging-" + Guid.NewGuid().ToString("N"));
        try
        {
            PackageManifest manifest = Unpack(zipPath, build, staging);
            // These checks come after the package is fully verified and staged but before anything
            // in the add-ins folder changes.
            if (revitRunning()) throw new HubException("REVIT_OPEN",
                "Revit is open. Save your work, close Revit, then try again.");
            // A copy in the machine-wide folder blocks the install, so that Revit never sees two
            // copies.
            if (Inspect().MachineCopy) throw new HubException("MACHINE_COPY",
                "VELTERIO is also installed for all users of this computer (by an older "
                + "installer). Remove that copy first, so Revit does not load VELTERIO twice.");

            step?.Report("Installing");
            Replace(manifest, staging);

            Directory.CreateDirectory(paths.WorkDir);
            // The state file is written only after Replace succeeded. A failed install leaves the
            // previous state file as it was.
            File.WriteAllText(StateFile, JsonSerializer.Serialize(manifest, Json));
            return manifest;
        }
        finally { TryDelete(staging); }
    }

    internal void Uninstall()
    {
        // Refused while Revit runs: Revit holds the DLL while it is open.
        if (revitRunning()) throw new HubException("REVIT_OPEN",
            "Revit is open. Save your work, close Revit, then try again.");

        // Only the files this installer writes; anything else in the add-ins folder stays.
        foreach (string target in Targets)
        {
            string file = Full(paths.UserAddins, target);
            if (File.Exists(file)) File.Delete(file);
        }
        string folder = Path.Combine(paths.UserAddins, "GarraTix");
        // The folder is removed only when empty, so files this installer did not write keep it in
        // place.
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
        if (File.Exists(StateFile)) File.Delete(StateFile);
    }

    // Removes the copy an older all-users installer left in the machine-wide add-ins
    // folder, keeping a backup of each file. Only the known targets are touched.
    internal static void RemoveMachineCopy(InstallPaths paths, string backupDir)
    {
        Directory.CreateDirectory(backupDir);
        foreach (string target in Targets)
        {
            string file = Full(paths.MachineAddins, target);
            if (!File.Exists(file)) continue;
            string backup = Full(backupDir, target);
            Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
            // Each file is backed up before it is deleted; an existing backup with the same name
            // is overwritten.
            File.Copy(file, backup, true);
            File.Delete(file);
        }
        string folder = Path.Combine(paths.MachineAddins, "GarraTix");
        if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
            Directory.Delete(folder);
    }

    // Reads and checks the whole package before anything changes. A damaged download
    // is refused here so a half-copied VELTERIO can never reach Revit's add-ins folder.
    PackageManifest Unpack(string zipPath, int build, string staging)
    {
        HubException Bad(string why) => new("BAD_PACKAGE",
            "The VELTERIO package is not valid (" + why + "). Please contact VELTERIO support.");

        using var archive = ZipFile.OpenRead(zipPath);
        ZipArchiveEntry entry = archive.GetEntry("manifest.json") ?? throw Bad("no manifest");
        PackageManifest manifest;
        try
        {
            using Stream stream = entry.Open();
            // Deserialize returns null for a JSON "null"; that case is caught by the checks below.
            manifest = JsonSerializer.Deserialize<PackageManifest>(stream, Json)!;
        }
        catch (JsonException) { throw Bad("unreadable manifest"); }

        // The build must be the one the caller asked for. Files is checked for null because the
        // JSON may simply lack that field.
        if (manifest is null || manifest.Product != "rebar-suite" || manifest.Build != build
            || manifest.Files is null) throw Bad("wrong product or version");
        if (manifest.Revit?.Contains(paths.Revit) != true)
            throw new HubException("WRONG_REVIT", "This version of VELTERIO is not for Revit "
                + paths.Revit + ".");
        if (!Targets.All(t => manifest.Files.Any(f => string.Equals(f.Target, t,
                StringComparison.OrdinalIgnoreCase)))) throw Bad("files missing");

        foreach (PackageFile file in manifest.Files)
        {
            // Each target is checked against Targets before it becomes a path. So an entry can
            // only land at one of the fixed relative paths inside staging. Together with the check
            // above, the package's targets are exactly Targets.
            if (!Targets.Contains(file.Target)) throw Bad("unexpected file " + file.Target);
            ZipArchiveEntry item = archive.GetEntry(file.Name)
                ?? throw Bad("missing " + file.Name);
            string destination = Full(staging, file.Target);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            item.ExtractToFile(destination, true);
            // The size is compared first; the hash must also match before the file counts as good.
            if (new FileInfo(destination).Length != file.Size
                || !string.Equals(Hash(destination), file.Sha256, StringComparison.OrdinalIgnoreCase))
                throw Bad("checksum of " + file.Name);
        }
        return manifest;
    }

    // Backs up the current copy, then copies in the new one and puts the backup back if
    // anything goes wrong — the copy is verified file by file and rolled back in one step.
    void Replace(PackageManifest manifest, string staging)
    {
        // The yyyyMMdd-HHmmss prefix makes name order equal time order, which Prune relies on. Two
        // installs of the same build within one second share this folder and overwrite it.
        string backup = Path.Combine(paths.WorkDir, "backups",
            $"{DateTime.Now:yyyyMMdd-HHmmss}-before-v{manifest.Build}");
        // Only the targets that existed before are restored on rollback. Any other new file is
        // deleted, so the folder returns to its earlier set of files.
        var archived = new List<string>();
        foreach (PackageFile file in manifest.Files)
        {
            string current = Full(paths.UserAddins, file.Target);
            if (!File.Exists(current)) continue;
            string kept = Full(backup, file.Target);
            Directory.CreateDirectory(Path.GetDirectoryName(kept)!);
            File.Copy(current, kept, true);
            archived.Add(file.Target);
        }

        try
        {
            foreach (PackageFile file in manifest.Files)
            {
                string destination = Full(paths.UserAddins, file.Target);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(Full(staging, file.Target), destination, true);
                // The hash is checked again after the copy, so a short or altered write is rolled
                // back like a failed copy.
                if (!string.Equals(Hash(destination), file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The copied file " + file.Target + " does not match.");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            foreach (PackageFile file in manifest.Files)
            {
                string destination = Full(paths.UserAddins, file.Target);
                try
                {
                    if (archived.Contains(file.Target))
                        File.Copy(Full(backup, file.Target), destination, true);
                    else if (File.Exists(destination)) File.Delete(destination);
                }
                catch (Exception ro) when (ro is IOException or UnauthorizedAccessException) { }
            }
            throw new HubException("INSTALL_FAILED", "VELTERIO could not be installed ("
                + ex.Message + "). The previous version was put back.");
        }

        // Old backups are pruned only after a successful install; the three newest by name are
        // kept.
        Prune(Path.Combine(paths.WorkDir, "backups"), keep: 3);
    }

    internal static string Hash(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lower-case hex; callers still compare ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    static string Full(string root, string target) =>
        Path.Combine(root, target.Replace('/', Path.DirectorySeparatorChar));

    static void Prune(string folder, int keep)
    {
        if (!Directory.Exists(folder)) return;
        var entries = new DirectoryInfo(folder).GetDirectories()
                        .OrderByDescending(d => d.Name).Skip(keep);
        foreach (DirectoryInfo entry in entries) TryDelete(entry.FullName);
    }

    static void TryDelete(string folder)
    {
        try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
