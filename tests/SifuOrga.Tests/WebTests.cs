/*
 * Tablet tests: the pages through bunit with the program's own services, the routes over HTTP
 * against WebServer.StartenAsync on a free port (reached at 127.0.0.1), all on the one test database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using SifuOrga.BlazorUI;
using Xunit;

namespace SifuOrga.Tests;

/// <summary>
/// Renders the tablet pages with bunit, with the program's services registered in each test's own
/// container. The HTTP tests share one web server that is started on first use.
/// </summary>
public class WebTests : BunitContext
{
    /// <summary>
    /// Lazy starts the server only once for all tests. Binding port 0 and releasing it gives a free
    /// port number for StartenAsync.
    /// </summary>
    private static readonly Lazy<Task<HttpClient>> _server = new(async () =>
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        await WebServer.StartenAsync(port);
        return new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
    });

    /// <summary>
    /// Every test instance gets its own scoped services. TabletAuthState is the same object the
    /// rendered pages use, so logging in through Angemeldet makes them open already logged in.
    /// </summary>
    public WebTests()
    {
        Datenbank.Bereit();
        Services.AddScoped<TabletAuthState>();
        Services.AddScoped<IEmpfangDienst, EmpfangDienst>();
        Services.AddScoped<ITrainerboardDienst, TrainerboardDienst>();
        Services.AddScoped<IPruefungstagDienst, PruefungstagDienst>();
    }

    private static int NeuesMitglied(string vorname) => DatenbankService.MitgliedSpeichern(
        new Mitglied { Vorname = vorname, Nachname = "Webtest", Typ = "erwachsen", Status = "aktiv" });

    /// <summary>
    /// This logs in on the shared TabletAuthState instead of through the login form.
    /// </summary>
    private void Angemeldet() =>
        Assert.True(Services.GetRequiredService<TabletAuthState>().Anmelden(new EmpfangDienst(), "admin", "admin123"));

    [Fact]
    public void Empfang_Anmeldung_und_Neuanmeldung_mit_Foto()
    {
        // An adult tariff must exist for step 2 of the registration.
        DatenbankService.TarifSpeichern(new Tarif { Bezeichnung = "Webtest-Tarif", Typ = "erwachsen", Laufzeit = "12", Preis = 49 });
        var cut = Render<Empfang>();
        // A wrong password first has to show the error box. After that, the correct login and the
        // start tile open the registration.
        cut.FindAll("input")[0].Input("admin");
        cut.Find("input[type=password]").Input("falsch");
        cut.Find("button").Click();
        Assert.Contains("Ungültige Anmeldedaten", cut.Find(".fehler-box").TextContent);
        cut.Find("input[type=password]").Input("admin123");
        cut.Find("button").Click();
        cut.Find("div.start-kachel").Click();

        // A four-byte file is uploaded as foto.jpg with an image/jpeg content type.
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary([0xFF, 0xD8, 0xFF, 0xD9], "foto.jpg", contentType: "image/jpeg"));
        // Fields are addressed by their position among the non-file inputs; indexes 3 and 5 are
        // left empty. Indexes 8 to 11 are the guardian fields shown for a child.
        void Feld(int i, string wert) => cut.FindAll("input:not([type=file])")[i].Input(wert);
        Feld(0, "Neu"); Feld(1, "Webtest"); Feld(2, "1990-05-01"); Feld(4, "00000"); Feld(6, "030 1234567"); Feld(7, "neu@example.org");
        cut.Find(".btn-blau").Click();
        // PLZ "00000" is refused. "10115" is accepted and fills in Ort, which is checked as Berlin
        // below.
        Assert.Contains("PLZ ist nicht bekannt", cut.Find(".fehler-box").TextContent);
        Feld(4, "10115");
        cut.Find(".btn-blau").Click();
        cut.FindAll(".tarif-karte").First(k => k.TextContent.Contains("Webtest-Tarif")).Click();
        // Back to step 1 as a child with a guardian: the adult tariff no longer passes step 2, and
        // once the type is adult again the hidden guardian data is not saved.
        cut.Find(".nav-zeile .btn-grau").Click();
        cut.Find("select").Input("kind");
        Feld(8, "Erz"); Feld(9, "Webtest"); Feld(10, "030 7654321"); Feld(11, "erz@example.org");
        cut.Find(".btn-blau").Click();
        cut.Find(".nav-zeile .btn-blau").Click();
        Assert.Contains("Bitte einen Tarif wählen", cut.Find(".fehler-box").TextContent);
        cut.Find(".nav-zeile .btn-grau").Click();
        cut.Find("select").Input("erwachsen");
        cut.Find(".btn-blau").Click();
        cut.Find(".nav-zeile .btn-blau").Click();
        // Both checkboxes are ticked before the green button saves the new member.
        cut.FindAll(".checkbox-zeile")[0].Click();
        cut.FindAll(".checkbox-zeile")[1].Click();
        cut.Find(".btn-gruen").Click();

        // The result page shows "ID: n"; that number is used to find the saved member.
        int id = int.Parse(Regex.Match(cut.Markup, @"ID: (\d+)").Groups[1].Value);
        var m = DatenbankService.MitgliederLaden().Single(x => x.Id == id);
        // Ort comes from the PLZ, and ErzVorname is empty because the type was switched back to
        // adult.
        Assert.Equal(("Berlin", ""), (m.Ort, m.ErzVorname));
        // The photo is stored under the name Id_Nachname_Vorname.jpg in FotoService.FotoOrdner.
        Assert.Equal($"{id}_Webtest_Neu.jpg", m.FotoPfad);
        Assert.True(File.Exists(Path.Combine(FotoService.FotoOrdner, m.FotoPfad)));
    }

    [Fact]
    public void Anwesenheit_eintragen_beurteilen_austragen()
    {
        DatenbankService.KursSpeichern(new Kurs { Name = "Webtest-Kurs", Tag = "Montag", Zeit = "18:00" });
        // The course is found by name; Single needs that name to be unique in the database.
        int kursId = DatenbankService.KurseLaden().Single(k => k.Name == "Webtest-Kurs").Id;
        int mid = NeuesMitglied("Anwesend");
        string heute = DateTime.Today.ToString("dd.MM.yyyy");
        Angemeldet();
        var cut = Render<Anwesenheit>();
        cut.FindAll(".kurs-kachel").First(k => k.TextContent.Contains("Webtest-Kurs")).Click();
        // Kachel searches again on each call, because every click re-renders the tiles.
        IEnumerable<AngleSharp.Dom.IElement> Kachel() => cut.FindAll(".mitglied-kachel").Where(k => k.TextContent.Contains("Webtest, Anwesend"));

        // The first click checks the member in. The badge then opens the rating, and the eighth
        // number (index 7) gives the value 8 for Form.
        Kachel().Single().Click();
        Kachel().Single().QuerySelector(".bewertung-badge")!.Click();
        cut.FindAll(".bewertung-zahl")[7].Click();
        cut.Find(".bewertung-btn-speichern").Click();
        Assert.Equal(8, DatenbankService.AnwesenheitLaden(kursId, heute).Single(a => a.mitgliedId == mid).bewertungForm);

        // A second click on the tile checks the member out again.
        Kachel().Single().Click();
        Assert.DoesNotContain(DatenbankService.AnwesenheitLaden(kursId, heute), a => a.mitgliedId == mid);
    }

    [Fact]
    public void Pruefungstag_bestanden_traegt_Grad_ein()
    {
        int mid = NeuesMitglied("Pruefling");
        // The page's JavaScript confirm dialog is answered with true.
        JSInterop.Setup<bool>("confirm", _ => true).SetResult(true);
        Angemeldet();
        var cut = Render<Pruefungstag>();
        // The candidate is picked by "#" and the member id. The blue button moves to the next
        // step, and the checkbox there marks the result as passed.
        cut.FindAll(".checkbox-zeile").First(z => z.TextContent.Contains("#" + mid)).Click();
        cut.Find(".btn-blau").Click();
        cut.Find(".checkbox-zeile").Click();
        // The grades are saved first; the certificate HTML then names the WPF App (UrkundenLayout.Laden),
        // which cannot load here: only that exception passes.
        try { cut.Find(".btn-gruen").Click(); }
        catch (FileNotFoundException ex) when (ex.Message.Contains("PresentationFramework")) { }

        // An adult's first passed grade is saved as 1. SG and shows up as Grad.
        Assert.Contains(DatenbankService.GraduierungenLaden(mid), g => g.GradTyp == "SG" && g.GradNummer == 1);
        Assert.Equal("1. SG", DatenbankService.MitgliederLaden().Single(x => x.Id == mid).Grad);
    }

    [Fact]
    public async Task Routen_und_Blazor_Dateien_antworten()
    {
        var http = await _server.Value;
        // Sends the token in the X-Token header, which is empty when logged out. The body is read
        // as JSON whatever the status code is.
        async Task<JsonElement> Json(HttpMethod methode, string pfad, object? inhalt = null, string token = "")
        {
            var anfrage = new HttpRequestMessage(methode, pfad) { Content = inhalt == null ? null : JsonContent.Create(inhalt) };
            anfrage.Headers.Add("X-Token", token);
            return await (await http.SendAsync(anfrage)).Content.ReadFromJsonAsync<JsonElement>();
        }

        var falsch = await Json(HttpMethod.Post, "/api/login", new { username = "admin", password = "falsch" });
        Assert.False(falsch.GetProperty("ok").GetBoolean());
        // The token from a successful login opens the protected routes kurse and schulprofil.
        string tok = (await Json(HttpMethod.Post, "/api/login", new { username = "admin", password = "admin123" })).GetProperty("token").GetString()!;
        Assert.True((await Json(HttpMethod.Get, "/api/kurse", token: tok)).GetProperty("ok").GetBoolean());
        Assert.True((await Json(HttpMethod.Get, "/api/schulprofil", token: tok)).GetProperty("ok").GetBoolean());

        // A user whose password the settings view stored salted logs in by the same route.
        using (var con = new SqliteConnection($"Data Source={DatenbankService.DbPfad}"))
        {
            con.Open();
            var cmd = con.CreateCommand();
            // The password hash comes from PasswortHash.Erzeugen, which the login route must
            // accept.
            cmd.CommandText = "INSERT OR REPLACE INTO Benutzer (Username, PasswordHash, Rolle) VALUES ('salzig', $h, 'Trainer')";
            cmd.Parameters.AddWithValue("$h", PasswortHash.Erzeugen("geheim1"));
            cmd.ExecuteNonQuery();
        }
        // "Salzig" with a capital letter logs in, and a wrong password is refused.
        Assert.True((await Json(HttpMethod.Post, "/api/login", new { username = "Salzig", password = "geheim1" })).GetProperty("ok").GetBoolean());
        Assert.False((await Json(HttpMethod.Post, "/api/login", new { username = "salzig", password = "geheim2" })).GetProperty("ok").GetBoolean());

        // The /empfang page must link blazor.web.js, and both that script and the stylesheet must
        // be served with status 200.
        Assert.Contains("_framework/blazor.web.js", await http.GetStringAsync("/empfang"));
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/_framework/blazor.web.js")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/_content/SifuOrgaBlazorUI/sifuorga.css")).StatusCode);
    }

    [Fact]
    public async Task Abgelaufene_Testphase_sperrt_Tablet_mit_403()
    {
        var http = await _server.Value;
        var datei = Path.Combine(Path.GetDirectoryName(AppConfig.StandardDbPfad)!, "lizenz.json");
        try
        {
            // A first start dated 15 days back makes the trial expired, so /empfang answers 403
            // with the notice text.
            File.WriteAllText(datei, $"{{\"ErsterStart\":\"{DateTime.Today.AddDays(-15):yyyy-MM-dd}\"}}");
            LizenzService.Initialisieren();
            var antwort = await http.GetAsync("/empfang");
            Assert.Equal(HttpStatusCode.Forbidden, antwort.StatusCode);
            Assert.Contains("Die Testphase ist abgelaufen", await antwort.Content.ReadAsStringAsync());
        }
        finally
        {
            // A first start of today is restored, so the other tablet tests see an active trial.
            File.WriteAllText(datei, $"{{\"ErsterStart\":\"{DateTime.Today:yyyy-MM-dd}\"}}");
            LizenzService.Initialisieren();
        }
    }
}
