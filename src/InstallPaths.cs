/*
 * Builds, from one Revit version string such as "2027", the per-user add-ins folder under roaming
 * AppData, the all-users one under ProgramData, the expected Revit.exe under Program Files, and
 * the Hub's data folder as the working folder.
 */
using System.IO;

namespace ObneMex;

/// <summary>
/// The folders and files one Revit version's add-in install touches.
/// </summary>
internal sealed record InstallPaths(string Revit, string UserAddins, string MachineAddins,
                                    string RevitExe, string WorkDir)
{
    /// <summary>
    /// The version is used unchanged, so "2027" gives ...\Addins\2027 and ...\Autodesk\Revit
    /// 2027\Revit.exe.
    /// </summary>
    internal static InstallPaths For(string revit) => new(revit,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Addins", revit),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "Revit", "Addins", revit),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Autodesk", "Revit " + revit, "Revit.exe"),
        HubInfo.DataDir);
}
