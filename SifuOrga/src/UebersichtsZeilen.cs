/*
 * Row classes for overview lists: per-member statistics, monthly revenue and birthdays. They only
 * hold values; display properties format amounts with a decimal comma and months as German month
 * names.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace SifuOrga
{
    public class MitgliedStatistik
    {
        public string Name { get; set; } = "";
        public string Typ { get; set; } = "";
        public string Status { get; set; } = "";
        public double Beitrag { get; set; }
        /// <summary>
        /// F2 gives two decimals and any point becomes a comma; under a point-decimal culture 12.5
        /// shows as 12,50 EUR.
        /// </summary>
        public string BeitragAnzeige => $"{Beitrag:F2} EUR".Replace(".", ",");
        public string VBeginn { get; set; } = "";
        public string VLaufzeit { get; set; } = "";
        public string Grad { get; set; } = "";
    }

    public class UmsatzMonat
    {
        public string Monat { get; set; } = "";
        public double Einnahmen { get; set; }
        public int Anzahl { get; set; }
        public double Beitraege { get; set; }

        public string MonatAnzeige
        {
            get
            {
                // Monat is expected as yyyy-MM; a day is appended for parsing, and text that does
                // not parse is shown unchanged.
                if (DateTime.TryParseExact(Monat + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                    return d.ToString("MMMM yyyy", new CultureInfo("de-DE"));
                return Monat;
            }
        }

        public string EinnahmenAnzeige => $"{Einnahmen:F2} EUR".Replace(".", ",");
        public string BeitraegeAnzeige => $"{Beitraege:F2} EUR".Replace(".", ",");
    }

    public class GeburtstagListenEintrag
    {
        public string Name { get; set; } = "";
        public int Tag { get; set; }
        public string Geburt { get; set; } = "";
        public int Alter { get; set; }
        public string Typ { get; set; } = "";
        public string Telefon { get; set; } = "";
    }

}
