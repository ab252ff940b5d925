/*
 * Turns the school's stored certificate images into data URIs for the certificate HTML: a
 * background per certificate type and an emblem. Each image comes from a cached data-URI column of
 * the school profile row with Id 1. If that column is empty, the file at the stored path is
 * converted and the result is written back into the cache column, so later calls skip the file.
 */
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace SifuOrga
{
    public static class UrkundenVorlagen
    {
        /// <summary>Renderdichte der hinterlegten PDF-Vorlagen.</summary>
        public const int RenderDpi = 150;

        /// <summary>Bereitet eine Datei (PDF oder Bild) als Data-URI auf. Eine PDF
        /// wird mit PDFtoImage als PNG gerendert.</summary>
        public static string DateiAlsDataUri(string pfad)
        {
            // A blank or missing path returns an empty string rather than throwing.
            if (string.IsNullOrWhiteSpace(pfad) || !File.Exists(pfad)) return "";

            string ext = Path.GetExtension(pfad).ToLowerInvariant();
            if (ext == ".pdf")
            {
                using var quelle = File.OpenRead(pfad);
                using var ziel = new MemoryStream();
                PDFtoImage.Conversion.SavePng(ziel, quelle, options:
                    new PDFtoImage.RenderOptions(Dpi: RenderDpi));
                // An empty render result throws; BildLaden catches it and returns an empty image.
                if (ziel.Length == 0)
                    throw new InvalidOperationException("Die PDF konnte nicht in ein Bild umgewandelt werden.");
                return "data:image/png;base64," + Convert.ToBase64String(ziel.ToArray());
            }

            // Any other extension, such as .png or .webp, is labelled image/png without checking
            // the bytes.
            string mime = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".bmp" => "image/bmp",
                _ => "image/png"
            };
            return $"data:{mime};base64," + Convert.ToBase64String(File.ReadAllBytes(pfad));
        }

        /// <summary>Hintergrundbild der angezeigten/gedruckten Urkunde als CSS.</summary>
        public static string HintergrundStil(bool istKind)
        {
            string uri = BildLaden(istKind ? "UrkKindBild" : "UrkErwBild",
                                   istKind ? "UrkKind" : "UrkErw");
            // Stretches the image to the element's full width and height, ignoring its aspect
            // ratio; no image gives an empty style.
            return uri.Length == 0 ? ""
                : $"background-image:url('{uri}');background-size:100% 100%;background-repeat:no-repeat;";
        }

        /// <summary>Emblem als HTML-Bild.</summary>
        public static string EmblemHtml()
        {
            string uri = BildLaden("UrkEmblemBild", "UrkEmblem");
            return uri.Length == 0 ? "" : $"<div class='f-emblem'><img src='{uri}' alt=''></div>";
        }

        /// <summary>Liefert das hinterlegte Bild als Data-URI. Ist nur ein Pfad
        /// gespeichert, wird die Datei eingelesen und das Ergebnis im Schulprofil
        /// abgelegt; fehlt sie oder geht etwas schief, bleibt das Ergebnis leer.</summary>
        private static string BildLaden(string bildSpalte, string pfadSpalte)
        {
            try
            {
                using var c = new SqliteConnection("Data Source=" + DatenbankService.DbPfad);
                c.Open();
                var cmd = c.CreateCommand();
                cmd.CommandText = $"SELECT {bildSpalte}, {pfadSpalte} FROM Schulprofil WHERE Id=1";
                string vorhanden = "", pfad = "";
                using (var r = cmd.ExecuteReader())
                    if (r.Read())
                    {
                        vorhanden = r.IsDBNull(0) ? "" : r.GetString(0);
                        pfad = r.IsDBNull(1) ? "" : r.GetString(1);
                    }
                // Once the cache column holds a value it is returned as is, so a changed file at
                // the stored path is not read again.
                if (vorhanden.Length > 0) return vorhanden;
                if (pfad.Length == 0 || !File.Exists(pfad)) return "";

                string uri = DateiAlsDataUri(pfad);
                if (uri.Length == 0) return "";

                // Writes the URI into the cache column on the same connection before returning it.
                var set = c.CreateCommand();
                set.CommandText = $"UPDATE Schulprofil SET {bildSpalte}=$b WHERE Id=1";
                set.Parameters.AddWithValue("$b", uri);
                set.ExecuteNonQuery();
                return uri;
            }
            catch (Exception ex)
            {
                // Every failure, including database errors and failed renders, is logged and
                // yields an empty string, so the certificate is built without that image.
                App.FehlerProtokollieren(ex, "UrkundenVorlagen.BildLaden(" + bildSpalte + ")");
                return "";
            }
        }
    }
}
