/*
 * Test helper: an SMTP server in this process (SmtpServer package) on 127.0.0.1 with STARTTLS and a
 * self-signed certificate made here, which only this test process accepts. It collects what it
 * receives, refuses every message while Ablehnen is set, and Eintragen points the SMTP settings of
 * Schulprofil row 1 at it.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SifuOrga.Tests;

public sealed class SmtpTestServer : MessageStore
{
    public static readonly SmtpTestServer Instanz = new();
    public readonly List<MimeMessage> Nachrichten = new();
    public bool Ablehnen;
    readonly int _port;

    SmtpTestServer()
    {
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        _port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();

        using var rsa = RSA.Create(2048);
        var anfrage = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var roh = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var zertifikat = X509CertificateLoader.LoadPkcs12(roh.Export(X509ContentType.Pfx), null);
#pragma warning disable SYSLIB0014 // System.Net.Mail.SmtpClient checks the certificate through this callback
        ServicePointManager.ServerCertificateValidationCallback =
            (_, z, _, _) => z?.GetCertHashString() == zertifikat.GetCertHashString();
#pragma warning restore SYSLIB0014

        var optionen = new SmtpServerOptionsBuilder().ServerName("127.0.0.1")
            .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)).Certificate(zertifikat))
            .Build();
        var dienste = new SmtpServer.ComponentModel.ServiceProvider();
        dienste.Add(this);
        _ = new SmtpServer.SmtpServer(optionen, dienste).StartAsync(CancellationToken.None);
    }

    public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
        ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        if (Ablehnen) return Task.FromResult(SmtpResponse.TransactionFailed);
        lock (Nachrichten) Nachrichten.Add(MimeMessage.Load(new MemoryStream(buffer.ToArray())));
        return Task.FromResult(SmtpResponse.Ok);
    }

    /// <summary>Writes this server into the columns the school profile screen saves.</summary>
    public void Eintragen()
    {
        Ablehnen = false;
        // Table, row 1 and the SMTP columns come from SchulprofilView, a WPF view that cannot load
        // here: the program's other creator of the table runs instead, and the columns get names only.
        if (DatenbankService.SchulprofilLaden().Schulname == "")
            DatenbankService.SchulprofilSpeichern("Testschule", "", "", "", "", "", "", "", "");
        using var c = new SqliteConnection($"Data Source={DatenbankService.DbPfad}");
        c.Open();
        var cmd = c.CreateCommand();
        foreach (var spalte in new[] { "SmtpServer", "SmtpPort", "SmtpUser", "SmtpPass", "SmtpAbsenderName", "SmtpAbsenderEmail" })
            try { cmd.CommandText = $"ALTER TABLE Schulprofil ADD COLUMN {spalte}"; cmd.ExecuteNonQuery(); }
            catch (SqliteException) { }
        cmd.CommandText = @"UPDATE Schulprofil SET SmtpServer=$s, SmtpPort=$p, SmtpUser=$u, SmtpPass=$pw,
            SmtpAbsenderName=$n, SmtpAbsenderEmail=$e WHERE Id=1";
        cmd.Parameters.AddWithValue("$s", "127.0.0.1");
        cmd.Parameters.AddWithValue("$p", _port);
        cmd.Parameters.AddWithValue("$u", "schule@test.example");
        cmd.Parameters.AddWithValue("$pw", "geheim");
        cmd.Parameters.AddWithValue("$n", "Testschule");
        cmd.Parameters.AddWithValue("$e", "info@test.example");
        cmd.ExecuteNonQuery();
    }

    /// <summary>Waits up to 20 seconds for messages to the address and returns those received.</summary>
    public List<MimeMessage> An(string adresse, int mindestens = 1)
    {
        List<MimeMessage> Treffer() { lock (Nachrichten) return Nachrichten.Where(n => n.To.Mailboxes.Any(m => m.Address == adresse)).ToList(); }
        SpinWait.SpinUntil(() => Treffer().Count >= mindestens, 20000);
        return Treffer();
    }
}
