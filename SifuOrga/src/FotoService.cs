/*
 * Keeps member photos in one fixed folder: a chosen image is copied there and only its bare file
 * name is handed back for storing, then later loaded or rotated by that name. Initialisieren must
 * run before the first copy, because File.Copy fails when the folder is missing. Loading reads the
 * whole file into memory, so rotating can overwrite the same file while the image is still on
 * screen.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace SifuOrga;

public static class FotoService
{
    /// <summary>
    /// Every stored photo name is resolved against this folder, so changing it at run time makes
    /// existing names point somewhere else.
    /// </summary>
    public static string FotoOrdner = @"D:\SifuOrga\Fotos\";

    public static void Initialisieren()
    {
        Directory.CreateDirectory(FotoOrdner);
    }

    public static string? FotoAuswaehlen()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Foto auswählen",
            Filter = "Bilddateien|*.jpg;*.jpeg;*.png;*.bmp",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            string dateiname = Path.GetFileName(dialog.FileName);
            string ziel = Path.Combine(FotoOrdner, dateiname);
            // Overwrite is on, so a picked image whose file name matches an existing photo
            // replaces it for every member that refers to that name.
            if (!string.Equals(Path.GetFullPath(dialog.FileName), Path.GetFullPath(ziel), StringComparison.OrdinalIgnoreCase))
                File.Copy(dialog.FileName, ziel, true);
            return dateiname;
        }
        // Null means the dialog was cancelled and nothing was copied.
        return null;
    }

    public static BitmapImage? FotoLaden(string? dateiname)
    {
        if (string.IsNullOrEmpty(dateiname)) return null;
        string pfad = Path.Combine(FotoOrdner, dateiname);
        if (!File.Exists(pfad)) return null;

        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(pfad);
        // OnLoad decodes the whole file during EndInit and releases it, which FotoDrehen needs in
        // order to write the same path. IgnoreImageCache makes a rotated file show its new pixels
        // instead of a cached copy under the same URI.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.EndInit();
        return bitmap;
    }

    // Dreht das Foto dauerhaft um 90, 180 oder 270 Grad im Uhrzeigersinn und speichert das Ergebnis auf die gleiche Datei.
    public static bool FotoDrehen(string? dateiname, int gradUhrzeigersinn)
    {
        if (string.IsNullOrEmpty(dateiname)) return false;
        string pfad = Path.Combine(FotoOrdner, dateiname);
        if (!File.Exists(pfad)) return false;

        System.Drawing.RotateFlipType rotationTyp = gradUhrzeigersinn switch
        {
            90  => System.Drawing.RotateFlipType.Rotate90FlipNone,
            180 => System.Drawing.RotateFlipType.Rotate180FlipNone,
            270 => System.Drawing.RotateFlipType.Rotate270FlipNone,
            _   => System.Drawing.RotateFlipType.RotateNoneFlipNone
        };
        // Any angle other than 90, 180 or 270, for example -90 or 360, is rejected without
        // touching the file.
        if (rotationTyp == System.Drawing.RotateFlipType.RotateNoneFlipNone) return false;

        try
        {
            byte[] neueDaten;
            using (var bmp = new System.Drawing.Bitmap(pfad))
            {
                var format = bmp.RawFormat;
                bmp.RotateFlip(rotationTyp);
                // Alte EXIF-Orientation entfernen, damit die Drehung nicht doppelt angewendet wird
                foreach (int propId in bmp.PropertyIdList)
                {
                    if (propId == 0x0112)
                        bmp.RemovePropertyItem(0x0112);
                }

                var encoder = System.Drawing.Imaging.ImageCodecInfo.GetImageDecoders()
                    .First(c => c.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
                using var parameter = new System.Drawing.Imaging.EncoderParameters(1);
                parameter.Param[0] = new System.Drawing.Imaging.EncoderParameter(
                    System.Drawing.Imaging.Encoder.Quality, 90L);

                // Erst in den Speicher schreiben und das Bitmap danach schließen, damit die Datei entsperrt ist
                using var ms = new MemoryStream();
                if (format.Guid == System.Drawing.Imaging.ImageFormat.Jpeg.Guid)
                    bmp.Save(ms, encoder, parameter);
                else
                    bmp.Save(ms, format);
                neueDaten = ms.ToArray();
            }
            File.WriteAllBytes(pfad, neueDaten);
            return true;
        }
        catch
        {
            // Any failure while reading, encoding or writing yields false, and the file is only
            // written after encoding has fully succeeded.
            return false;
        }
    }
}
