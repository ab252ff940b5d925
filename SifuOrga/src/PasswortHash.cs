/*
 * Password hashes for the Benutzer table. Erzeugen stores a salted PBKDF2 hash as
 * "pbkdf2$salt$hash". Vergleichswert hashes a typed password the way the user's stored hash was
 * made, so the login queries can still compare PasswordHash=$h. Rows stored before, and the
 * built-in admin, hold plain SHA-256 hex and are still matched that way.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SifuOrga;

public static class PasswortHash
{
    public static string Erzeugen(string passwort) => Mit(passwort, RandomNumberGenerator.GetBytes(16));

    public static string Vergleichswert(SqliteConnection con, string benutzername, string passwort)
    {
        var cmd = con.CreateCommand();
        cmd.CommandText = "SELECT PasswordHash FROM Benutzer WHERE Username=$u";
        cmd.Parameters.AddWithValue("$u", benutzername);
        var teile = (cmd.ExecuteScalar() as string ?? "").Split('$');
        if (teile.Length == 3 && teile[0] == "pbkdf2")
            return Mit(passwort, Convert.FromHexString(teile[1]));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(passwort))).ToLower();
    }

    private static string Mit(string passwort, byte[] salz) =>
        "pbkdf2$" + Convert.ToHexString(salz) + "$" +
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(passwort, salz, 600_000, HashAlgorithmName.SHA256, 32));
}
