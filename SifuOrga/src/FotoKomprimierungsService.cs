/*
 * Rewrites every JPEG in the configured photo folder as a smaller JPEG when that saves space. Each
 * file is decoded twice: first to measure it after applying the EXIF orientation and decide
 * whether to skip it, then again to draw the upright image into a bitmap of the target size and
 * encode it in memory. A file is overwritten only when the result has fewer bytes. Every file is
 * counted exactly once in the returned Ergebnis, as compressed, skipped or failed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace SifuOrga;

/// <summary>
/// Verkleinert vorhandene Mitgliederfotos nachträglich auf höchstens 480 px Kantenlänge (JPEG).
/// EXIF-Orientation wird vor dem Verkleinern ins Pixelbild übernommen und anschließend
/// entfernt, damit das Foto später in der App korrekt aufrecht angezeigt wird.
/// </summary>
public static class FotoKomprimierungsService {
    private const int MaxSeite = 480;
    /// <summary>
    /// Quality value passed to the JPEG encoder, on its 0 to 100 scale.
    /// </summary>
    private const long JpegQualitaet = 82L;
    // Fotos, die höchstens MaxSeite groß sind und höchstens diese Dateigröße haben,
    // werden übersprungen.
    private const long SchonKleinGenugBytes = 150_000;

    /// <summary>
    /// GeprueftGesamt equals Komprimiert plus Uebersprungen plus Fehler. The byte totals cover only
    /// rewritten files, so BytesVorher minus BytesNachher is the space saved.
    /// </summary>
    public readonly struct Ergebnis {
        public int GeprueftGesamt { get; init; }
        public int Komprimiert { get; init; }
        public int Uebersprungen { get; init; }
        public int Fehler { get; init; }
        public long BytesVorher { get; init; }
        public long BytesNachher { get; init; }
    }

    /// <summary>
    /// Geht alle .jpg/.jpeg im aktiven Foto-Ordner durch und schreibt verkleinerte
    /// Versionen zurück. Liefert Zähler und eingesparte Bytes.
    /// </summary>
    public static Ergebnis AlleFotosKomprimieren() {
        int geprueft = 0, komprimiert = 0, uebersprungen = 0, fehler = 0;
        long bytesVorher = 0, bytesNachher = 0;

        var ordner = AppConfig.Instanz.AktiverFotoPfad;
        // A missing or unset folder gives an all-zero result.
        if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner))
            return new Ergebnis();

        var dateien = Directory.GetFiles(ordner, "*.jpg")
            .Concat(Directory.GetFiles(ordner, "*.jpeg"));

        foreach (var pfad in dateien) {
            geprueft++;
            try {
                var fileInfo = new FileInfo(pfad);
                int origBreite, origHoehe;

                // Erst die Maße lesen, um zu entscheiden, ob überhaupt skaliert werden muss
                using (var bild = new Bitmap(pfad)) {
                    // The orientation is applied before measuring because a 90 or 270 degree turn
                    // swaps the sides: a 4000×3000 image with orientation 6 is measured as
                    // 3000×4000.
                    ExifAusrichtungKorrigieren(bild);
                    origBreite = bild.Width;
                    origHoehe = bild.Height;
                }

                // Bereits klein genug UND kleine Datei: nichts zu tun
                if (origBreite <= MaxSeite && origHoehe <= MaxSeite && fileInfo.Length <= SchonKleinGenugBytes) {
                    uebersprungen++;
                    continue;
                }

                int zielBreite = origBreite;
                int zielHoehe = origHoehe;
                // Scales the longer side to MaxSeite and the other side in proportion, to at least
                // 1 px. Example: 3000×4000 gives a width of round(3000 × 480 / 4000) = 360 and a
                // height of 480.
                if (zielBreite > MaxSeite || zielHoehe > MaxSeite) {
                    if (zielBreite >= zielHoehe) {
                        zielHoehe = Math.Max(1, (int)Math.Round(zielHoehe * (MaxSeite / (double)zielBreite)));
                        zielBreite = MaxSeite;
                    } else {
                        zielBreite = Math.Max(1, (int)Math.Round(zielBreite * (MaxSeite / (double)zielHoehe)));
                        zielHoehe = MaxSeite;
                    }
                }

                byte[] neueBytes;
                // The file is opened again because the first bitmap is already disposed, so the
                // orientation has to be applied to this instance as well.
                using (var original = new Bitmap(pfad))
                using (var verkleinert = new Bitmap(zielBreite, zielHoehe)) {
                    // EXIF-Orientation vor Resize übernehmen, damit Größe/Ausrichtung stimmen
                    ExifAusrichtungKorrigieren(original);

                    using (var g = Graphics.FromImage(verkleinert)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        g.DrawImage(original, 0, 0, zielBreite, zielHoehe);
                    }

                    var jpegEncoder = ImageCodecInfo.GetImageDecoders()
                        .First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var encoderParams = new EncoderParameters(1);
                    try {
                        encoderParams.Param[0] = new EncoderParameter(Encoder.Quality, JpegQualitaet);
                        using var ms = new MemoryStream();
                        verkleinert.Save(ms, jpegEncoder, encoderParams);
                        neueBytes = ms.ToArray();
                    } finally {
                        encoderParams?.Dispose();
                    }
                }

                // Nur schreiben, wenn die neue Datei wirklich kleiner ist
                if (neueBytes.Length < fileInfo.Length) {
                    File.WriteAllBytes(pfad, neueBytes);
                    bytesVorher += fileInfo.Length;
                    bytesNachher += neueBytes.Length;
                    komprimiert++;
                } else {
                    uebersprungen++;
                }
            } catch {
                fehler++;
            }
        }

        return new Ergebnis {
            GeprueftGesamt = geprueft,
            Komprimiert = komprimiert,
            Uebersprungen = uebersprungen,
            Fehler = fehler,
            BytesVorher = bytesVorher,
            BytesNachher = bytesNachher
        };
    }

    // Bildet die EXIF-Orientation (Tag 0x0112) auf entsprechende RotateFlip-Operationen
    // ab und entfernt den Tag danach, damit er nicht erneut angewendet wird
    // (System.Drawing.Image lädt Bilder rohpixelig, ohne die EXIF-Orientation anzuwenden).
    private static void ExifAusrichtungKorrigieren(Bitmap bild) {
        const int orientationTagId = 0x0112;
        if (!bild.PropertyIdList.Contains(orientationTagId)) return;

        var prop = bild.GetPropertyItem(orientationTagId);
        // Only the first byte of the value is read. Value 1 and anything outside 2 to 8 cause no
        // rotation, but the tag is still removed whenever it was present.
        int orientation = prop.Value[0];

        var flip = orientation switch {
            2 => RotateFlipType.RotateNoneFlipX,
            3 => RotateFlipType.Rotate180FlipNone,
            4 => RotateFlipType.Rotate180FlipX,
            5 => RotateFlipType.Rotate90FlipX,
            6 => RotateFlipType.Rotate90FlipNone,
            7 => RotateFlipType.Rotate270FlipX,
            8 => RotateFlipType.Rotate270FlipNone,
            _ => RotateFlipType.RotateNoneFlipNone
        };
        if (flip != RotateFlipType.RotateNoneFlipNone) {
            bild.RotateFlip(flip);
        }

        bild.RemovePropertyItem(orientationTagId);
    }
}
