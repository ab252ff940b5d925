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
        if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        Initialisieren();
        _bereit = true;
    }

    public static void Initialisieren()
    {
        try { DatenbankService.Initialisieren(); }
        catch (FileNotFoundException ex) when (ex.Message.Contains("PresentationFramework")) { }
    }
}
