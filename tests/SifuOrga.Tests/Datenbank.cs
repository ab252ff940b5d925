/*
 * Test helper: every test runs on one database that DatenbankService.Initialisieren creates, as the
 * program does. Its last step names WPF views, which cannot load here; only that exception passes.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SifuOrga.Tests;

public static class Datenbank
{
    private static bool _bereit;

    public static void Bereit()
    {
        if (_bereit) return;
        var ordner = Path.GetDirectoryName(AppConfig.StandardDbPfad)!;
        // The folder's content is emptied, not the folder, which may be a mount point.
        foreach (var eintrag in Directory.CreateDirectory(ordner).EnumerateFileSystemInfos())
            if (eintrag is DirectoryInfo d) d.Delete(true); else eintrag.Delete();
        Initialisieren();
        _bereit = true;
    }

    public static void Initialisieren()
    {
        try { DatenbankService.Initialisieren(); }
        catch (FileNotFoundException ex) when (ex.Message.Contains("PresentationFramework")) { }
    }
}
