/*
 * Exercises AddinInstaller against temporary folders. Each test instance gets its own user,
 * machine and work folders, plus an empty Revit.exe at the configured path. Package builds a zip
 * holding a manifest and one file per installer target, then returns the zip's hash. Options vary
 * the product, the Revit year or an extra file. The tests cover a fresh install, an update with
 * backup, uninstall, removal of an all-users copy, and refusals that must leave the user folder
 * untouched.
 */
using System.IO.Compression;
using System.Text.Json;

namespace ObneMex.Tests;

/// <summary>AddinInstaller on temporary folders, with packages the test builds.</summary>
public class InstallerTests
{
    readonly InstallPaths paths;
    /// <summary>
    /// Read through the delegate each installer receives, so flipping it affects an installer that
    /// already exists on its next call.
    /// </summary>
    bool revitOpen;

    public InstallerTests()
    {
        string root = Path.Combine(Path.GetTempPath(), "obnemex-tests", Guid.NewGuid().ToString("N"));
        paths = new InstallPaths("2027", Path.Combine(root, "user"), Path.Combine(root, "machine"),
            Path.Combine(root, "Revit 2027", "Revit.exe"), Path.Combine(root, "work"));
        Directory.CreateDirectory(Path.GetDirectoryName(paths.RevitExe)!);
        File.WriteAllText(paths.RevitExe, "");
    }

    /// <summary>
    /// A fresh installer on each call; tests that install with one and inspect with another show
    /// the installed state is found on disk.
    /// </summary>
    AddinInstaller Installer() => new(paths, () => revitOpen);

    /// <summary>A package zip: manifest.json and one file for each target, whose text names the build.</summary>
    (string Zip, string Sha256) Package(int build, string product = "rebar-suite", string revit = "2027",
        string? extra = null)
    {
        // Zips are written outside the work folder; the GUID keeps two packages of the same build
        // apart.
        string zip = Path.Combine(Path.GetDirectoryName(paths.WorkDir)!, $"package-{build}-{Guid.NewGuid():N}.zip");
        var files = new List<PackageFile>();
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            // OfType<string> drops the null that Append adds when no extra is given, so the extra
            // file appears only on request.
            foreach (string target in AddinInstaller.Targets.Append(extra).OfType<string>())
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes($"{target} of build {build}");
                using (var stream = archive.CreateEntry("files/" + target).Open()) stream.Write(data);
                // Each manifest entry records the zip path, install target, byte count and
                // lowercase hex SHA-256 of the file.
                files.Add(new PackageFile("files/" + target, target, data.Length,
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant()));
            }
            using var manifest = archive.CreateEntry("manifest.json").Open();
            // Web defaults give camelCase names; the manifest declares version "1.<build>" and
            // supports a single Revit year.
            JsonSerializer.Serialize(manifest, new PackageManifest(product, build, "1." + build, [revit], files),
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        // Hashed after the using block has disposed the archive, so the hash covers the finished
        // zip.
        return (zip, AddinInstaller.Hash(zip));
    }

    string UserDll => Path.Combine(paths.UserAddins, "GarraTix", "GarraTix.dll");

    [Fact]
    public void InstallPutsTheVerifiedCopyInTheUserAddinsFolder()
    {
        var (zip, sha) = Package(7);
        var steps = new List<string>();
        // SyncProgress makes the reported steps available in order as soon as Install returns.
        Installer().Install(zip, sha, 7, new SyncProgress<string>(steps));

        Assert.Equal(new InstalledState(7, null, true), Installer().Inspect());
        Assert.Equal("GarraTix/GarraTix.dll of build 7", File.ReadAllText(UserDll));
        Assert.True(File.Exists(Path.Combine(paths.UserAddins, "GarraTix.addin")));
        Assert.Equal(["Checking the download", "Installing"], steps);
    }

    [Fact]
    public void AnUpdateReplacesTheCopyAndKeepsABackupOfTheOldOne()
    {
        var installer = Installer();
        var (first, firstSha) = Package(7);
        installer.Install(first, firstSha, 7);
        var (second, secondSha) = Package(8);
        installer.Install(second, secondSha, 8);

        Assert.Equal(8, installer.Inspect().UserBuild);
        // Exactly one backup folder is expected, named to end with -before-v8 and holding the
        // build 7 files.
        string backup = Assert.Single(Directory.GetDirectories(Path.Combine(paths.WorkDir, "backups")));
        Assert.EndsWith("-before-v8", backup);
        Assert.Equal("GarraTix/GarraTix.dll of build 7", File.ReadAllText(Path.Combine(backup, "GarraTix", "GarraTix.dll")));
    }

    [Fact]
    public void UninstallRemovesOnlyTheInstallersFiles()
    {
        var installer = Installer();
        var (zip, sha) = Package(7);
        installer.Install(zip, sha, 7);
        string other = Path.Combine(paths.UserAddins, "Other.addin");
        File.WriteAllText(other, "");

        // With Revit open, uninstall is refused with REVIT_OPEN. Once the flag is cleared it
        // removes the GarraTix folder but leaves the unrelated Other.addin.
        revitOpen = true;
        Assert.Equal("REVIT_OPEN", Assert.Throws<HubException>(installer.Uninstall).Code);
        revitOpen = false;
        installer.Uninstall();

        Assert.Null(installer.Inspect().UserBuild);
        Assert.False(Directory.Exists(Path.Combine(paths.UserAddins, "GarraTix")));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public void RemovingTheAllUsersCopyBacksUpEachFile()
    {
        // Places every target under the machine folder so the installer finds an all-users copy.
        foreach (string target in AddinInstaller.Targets)
        {
            string file = Path.Combine(paths.MachineAddins, target);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "old " + target);
        }
        var (zip, sha) = Package(7);
        // An existing all-users copy blocks the per-user install with MACHINE_COPY.
        Assert.Equal("MACHINE_COPY", Assert.Throws<HubException>(() => Installer().Install(zip, sha, 7)).Code);
        Assert.True(Installer().Inspect().MachineCopy);

        string backup = Path.Combine(paths.WorkDir, "backups", "all-users");
        // Static and given the paths directly; each removed file is expected under the backup
        // folder at the same relative path.
        AddinInstaller.RemoveMachineCopy(paths, backup);

        Assert.False(Installer().Inspect().MachineCopy);
        Assert.False(Directory.Exists(Path.Combine(paths.MachineAddins, "GarraTix")));
        Assert.Equal("old GarraTix/GarraTix.dll", File.ReadAllText(Path.Combine(backup, "GarraTix", "GarraTix.dll")));
    }

    [Fact]
    public void ABadPackageOrAnOpenRevitIsRefusedBeforeAnythingChanges()
    {
        var (good, goodSha) = Package(7);
        // Refusal cases: a changed hash, a build number different from the manifest's, a foreign
        // product and an unlisted extra file each give BAD_PACKAGE. A manifest for another Revit
        // year gives WRONG_REVIT.
        Assert.Equal("BAD_PACKAGE", Refused(good, "00" + goodSha[2..], 7));
        Assert.Equal("BAD_PACKAGE", Refused(good, goodSha, 8));
        var (wrongProduct, wrongProductSha) = Package(7, product: "site-desk");
        Assert.Equal("BAD_PACKAGE", Refused(wrongProduct, wrongProductSha, 7));
        var (wrongRevit, wrongRevitSha) = Package(7, revit: "2026");
        Assert.Equal("WRONG_REVIT", Refused(wrongRevit, wrongRevitSha, 7));
        var (unexpected, unexpectedSha) = Package(7, extra: "GarraTix/Extra.dll");
        Assert.Equal("BAD_PACKAGE", Refused(unexpected, unexpectedSha, 7));
        revitOpen = true;
        // An open Revit is refused even when the package is valid.
        Assert.Equal("REVIT_OPEN", Refused(good, goodSha, 7));

        // After every refusal the user add-ins folder must not even exist, which shows nothing was
        // written.
        Assert.Null(Installer().Inspect().UserBuild);
        Assert.False(Directory.Exists(paths.UserAddins));
    }

    /// <summary>
    /// Each attempt uses a new installer and returns only the error code.
    /// </summary>
    string Refused(string zip, string sha, int build) =>
        Assert.Throws<HubException>(() => Installer().Install(zip, sha, build)).Code;
}
