/*
 * Checks the first start of the program. Datenbank.Bereit creates the database, and its admin
 * account logs in through EmpfangDienst. Running Initialisieren a second time on the same file
 * changes neither the table count nor the number of admin rows. The licence trial state is read
 * from lizenz.json in the database folder. Zahl runs a single-value SQL query against the same
 * database file.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using SifuOrga.BlazorUI;
using Xunit;

namespace SifuOrga.Tests;

public class StartTests
{
    private static long Zahl(string sql)
    {
        using var c = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        c.Open();
        var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        // SQLite returns COUNT(*) as a long. Each query passed here must yield one non-null value,
        // or the cast fails.
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void Datenbank_angelegt_und_Admin_meldet_sich_am_Tablet_an()
    {
        Datenbank.Bereit();
        IEmpfangDienst dienst = new EmpfangDienst();

        Assert.True(dienst.Anmelden("admin", "admin123", out var token));
        Assert.False(string.IsNullOrEmpty(token));
        Assert.False(dienst.Anmelden("admin", "falsch", out _));
        // User names are stored in lower case, so the typed case does not matter.
        Assert.True(dienst.Anmelden("Admin", "admin123", out _));
    }

    [Fact]
    public void Zweiter_Start_auf_derselben_Datei_behaelt_Tabellen_und_einen_Admin()
    {
        Datenbank.Bereit();
        // The tables are counted before the second Initialisieren, so the comparison shows that
        // re-running it adds none.
        long tabellen = Zahl("SELECT COUNT(*) FROM sqlite_master WHERE type='table'");

        Datenbank.Initialisieren();

        Assert.Equal(tabellen, Zahl("SELECT COUNT(*) FROM sqlite_master WHERE type='table'"));
        Assert.Equal(1, Zahl("SELECT COUNT(*) FROM Benutzer WHERE Username='admin'"));
    }

    [Fact]
    public void Lizenz_Testphase_Ablauf_und_Mitgliederlimit()
    {
        Datenbank.Bereit();
        var lizenzDatei = Path.Combine(Path.GetDirectoryName(AppConfig.StandardDbPfad)!, "lizenz.json");
        try
        {
            // With no lizenz.json, the start counts as a first start: status Test, package Pro and
            // the Tablet module unlocked.
            File.Delete(lizenzDatei);
            LizenzService.Initialisieren();
            Assert.Equal(LizenzService.Status.Test, LizenzService.AktuellerStatus);
            Assert.Equal(LizenzFormat.Paket.Pro, LizenzService.AktivesPaket);
            Assert.True(LizenzModule.IstFreigeschaltet("Tablet"));

            // Trial: new members are refused once 20 are active.
            var neu = new List<int>();
            try
            {
                var ex = Assert.Throws<LizenzLimitException>(() =>
                {
                    // The limit counts every active member in the database, including those other
                    // tests left behind. The loop therefore stops at whichever save would make a
                    // 21st active member, and the count afterwards is exactly 20. A null Status
                    // counts as active.
                    for (int i = 0; i < 21; i++)
                        neu.Add(DatenbankService.MitgliedSpeichern(new Mitglied { Vorname = "Limit", Nachname = $"Test{i}", Status = "aktiv" }));
                });
                Assert.Contains("Testversion", ex.Message);
                Assert.Equal(20, Zahl("SELECT COUNT(*) FROM Mitglieder WHERE COALESCE(Status,'aktiv')='aktiv'"));
            }
            finally { neu.ForEach(DatenbankService.MitgliedLoeschen); }

            // A first start dated 15 days back counts as an expired trial. The Tablet module is
            // then locked, and its hint asks for a licence.
            File.WriteAllText(lizenzDatei, $"{{\"ErsterStart\":\"{DateTime.Today.AddDays(-15):yyyy-MM-dd}\"}}");
            LizenzService.Initialisieren();
            Assert.Equal(LizenzService.Status.TestAbgelaufen, LizenzService.AktuellerStatus);
            Assert.False(LizenzModule.IstFreigeschaltet("Tablet"));
            Assert.Contains("bitte Lizenz eingeben", LizenzModule.SperrHinweis("Tablet"));
        }
        finally
        {
            // A first start of today is written back, so tests that run later are again in an
            // active trial.
            File.WriteAllText(lizenzDatei, $"{{\"ErsterStart\":\"{DateTime.Today:yyyy-MM-dd}\"}}");
            LizenzService.Initialisieren();
        }
    }
}
