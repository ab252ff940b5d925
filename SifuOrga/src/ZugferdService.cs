/*
 * Loads the school's profile from SQLite, turns a Rechnung into an EN 16931 XML invoice with the
 * ZUGFeRD library, then draws an A4 PDF with iTextSharp and embeds that XML in it. Exportieren is
 * the only public entry point. It collects the seller fields, fills an InvoiceDescriptor and
 * serializes it to bytes in memory, then hands the bytes and the seller fields to
 * ErzeugePdfMitXml. A confirmation box is shown only after the PDF has been written. The XML and
 * the printed totals both come from the same stored Rechnung amounts, which are used as they are
 * and never recomputed here.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using s2industries.ZUGFeRD;
using Microsoft.Data.Sqlite;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace SifuOrga
{
    public static class ZugferdService
    {
        /// <summary>
        /// Erzeugt ein vollständiges ZUGFeRD-konformes PDF:
        /// - Optisch ansprechende Rechnung als PDF
        /// - Eingebettete XML-Daten (factur-x.xml)
        /// </summary>
        public static void Exportieren(Rechnung rechnung, string zielPdfPfad)
        {
            // Schuldaten aus DB
            string schulname = "", inhaber = "", strasse = "", plz = "", ort = "";
            string telefon = "", email = "", steuernummer = "", ustId = "";
            string bank = "", iban = "", bic = "";

            // Only the profile row with Id=1 is read. If that row is missing, every seller field
            // keeps its initial "", so the export still runs with blank sender data.
            using (var conn = new SqliteConnection("Data Source=" + DatenbankService.DbPfad))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = "SELECT Schulname, Inhaber, Strasse, Plz, Ort, " +
                    "Telefon, Email, Steuernummer, UstId, Bank, Iban, Bic " +
                    "FROM Schulprofil WHERE Id=1";
                using var rdr = cmd.ExecuteReader();
                if (rdr.Read())
                {
                    // A NULL column becomes "", which gives later concatenations and IsNullOrEmpty
                    // checks one uniform empty value instead of null.
                    schulname = rdr.IsDBNull(0) ? "" : rdr.GetString(0);
                    inhaber = rdr.IsDBNull(1) ? "" : rdr.GetString(1);
                    strasse = rdr.IsDBNull(2) ? "" : rdr.GetString(2);
                    plz = rdr.IsDBNull(3) ? "" : rdr.GetString(3);
                    ort = rdr.IsDBNull(4) ? "" : rdr.GetString(4);
                    telefon = rdr.IsDBNull(5) ? "" : rdr.GetString(5);
                    email = rdr.IsDBNull(6) ? "" : rdr.GetString(6);
                    steuernummer = rdr.IsDBNull(7) ? "" : rdr.GetString(7);
                    ustId = rdr.IsDBNull(8) ? "" : rdr.GetString(8);
                    bank = rdr.IsDBNull(9) ? "" : rdr.GetString(9);
                    iban = rdr.IsDBNull(10) ? "" : rdr.GetString(10);
                    bic = rdr.IsDBNull(11) ? "" : rdr.GetString(11);
                }
            }

            // ===== ZUGFeRD XML generieren =====
            var desc = InvoiceDescriptor.CreateInvoice(
                rechnung.RechnungsNr,
                DateTime.TryParseExact(rechnung.Datum, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt) ? dt : DateTime.Today,
                CurrencyCodes.EUR,
                "");

            // Verkäufer
            desc.SetSeller(schulname, plz, ort, strasse, CountryCodes.DE);
            desc.SetSellerContact(inhaber, null, email, telefon, null);

            // The VAT ID is registered with scheme VA and the local tax number with FC. Either
            // one, both or neither may appear, depending on which profile fields are filled.
            if (!string.IsNullOrEmpty(ustId))
                desc.AddSellerTaxRegistration(ustId, TaxRegistrationSchemeID.VA);
            if (!string.IsNullOrEmpty(steuernummer))
                desc.AddSellerTaxRegistration(steuernummer, TaxRegistrationSchemeID.FC);

            // Käufer (Adresse als "Straße, PLZ Ort")
            var adr = rechnung.EmpfaengerAdresse.Split(',', 2);
            var plzOrt = (adr.Length > 1 ? adr[1] : "").Trim().Split(' ', 2);
            desc.SetBuyer(rechnung.EmpfaengerName, plzOrt[0],
                plzOrt.Length > 1 ? plzOrt[1] : "",
                adr[0].Trim(),
                CountryCodes.DE);

            // Zahlungsinfo
            if (!string.IsNullOrEmpty(iban))
            {
                // Payment means and the creditor account are written only when an IBAN exists. The
                // PDF's payment notice uses the same condition, so the XML and the printout agree
                // on whether bank data is shown.
                desc.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer, "", null, null);
                desc.AddCreditorFinancialAccount(iban, bic, null, null, null, bank);
            }

            // Fälligkeitsdatum
            if (DateTime.TryParseExact(rechnung.FaelligAm, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var fdt))
            {
                // The due date must match the stored yyyy-MM-dd exactly; otherwise no payment
                // terms are written at all. An unparseable invoice date, by contrast, falls back
                // to today.
                desc.AddTradePaymentTerms("Zahlbar bis " + fdt.ToString("dd.MM.yyyy"), fdt);
            }

            // Positionen
            foreach (var pos in rechnung.Positionen)
            {
                // Each position becomes one line item with unit code C62 (piece). The category
                // follows the rate: MwstProzent 0 maps to E, any other rate maps to S. For
                // example, 19 gives S with 19.
                desc.AddTradeLineItem(
                    pos.Bezeichnung,
                    (decimal)pos.Einzelpreis,
                    QuantityCodes.C62,
                    "",
                    null,
                    null,
                    (decimal)pos.Menge,
                    null,
                    TaxTypes.VAT,
                    pos.MwstProzent == 0 ? TaxCategoryCodes.E : TaxCategoryCodes.S,
                    (decimal)pos.MwstProzent);
            }

            // Steueraufschlüsselung
            foreach (var grp in rechnung.Positionen.GroupBy(p => p.MwstProzent))
            {
                // Positions are grouped by rate, so there is one tax entry per distinct rate.
                // Example: two 19% positions with Gesamtpreis 50 and 30 and MwstBetrag 9.5 and 5.7
                // yield a single entry with basis 80 and tax 15.2. A 0% position would form a
                // second entry with E. The category rule matches the line items so that their
                // codes line up.
                desc.AddApplicableTradeTax(
                    (decimal)grp.Sum(p => p.Gesamtpreis),
                    (decimal)grp.Key,
                    (decimal)grp.Sum(p => p.MwstBetrag),
                    TaxTypes.VAT,
                    grp.Key == 0 ? TaxCategoryCodes.E : TaxCategoryCodes.S,
                    exemptionReason: grp.Key == 0 ? "Steuerbefreit" : null);
            }

            // Summen
            desc.SetTotals(
                lineTotalAmount: (decimal)rechnung.Netto,
                chargeTotalAmount: null,
                allowanceTotalAmount: null,
                taxBasisAmount: (decimal)rechnung.Netto,
                taxTotalAmount: (decimal)rechnung.MwstBetrag,
                grandTotalAmount: (decimal)rechnung.Brutto,
                totalPrepaidAmount: null,
                duePayableAmount: (decimal)rechnung.Brutto,
                roundingAmount: null);

            // XML als Bytes generieren
            byte[] xmlBytes;
            // The XML is serialized into memory rather than to disk because the PDF writer needs
            // it as a byte array for embedding.
            using (var ms = new MemoryStream())
            {
                // Version 2.3 with the EN16931 profile is fixed here. The footer text in
                // ErzeugePdfMitXml names the same version and profile, so both must be changed
                // together.
                desc.Save(ms, ZUGFeRDVersion.Version23, Profile.EN16931);
                xmlBytes = ms.ToArray();
            }

            // ===== PDF mit eingebettetem XML erzeugen =====
            ErzeugePdfMitXml(rechnung, xmlBytes, zielPdfPfad,
                schulname, inhaber, strasse, plz, ort, telefon, email,
                steuernummer, bank, iban, bic);

            // The box blocks until the user closes it. Any exception from the database read, the
            // XML generation or the PDF writing escapes before this point, so it is never shown
            // after a failure.
            MessageBox.Show(
                $"ZUGFeRD-PDF gespeichert:\n{zielPdfPfad}\n\n" +
                $"Das PDF enthält das ZUGFeRD-XML (EN 16931) als Anhang.\n" +
                $"Buchhaltungssoftware kann die Rechnung automatisch verarbeiten.",
                "ZUGFeRD Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Erzeugt ein optisch ansprechendes PDF mit eingebetteter ZUGFeRD-XML-Datei.
        /// </summary>
        private static void ErzeugePdfMitXml(Rechnung re, byte[] xmlBytes, string pfad,
            string schulname, string inhaber, string strasse, string plz, string ort,
            string telefon, string email, string steuernummer,
            string bank, string iban, string bic)
        {
            // Dokument erstellen
            using var fs = new FileStream(pfad, FileMode.Create);
            // The margins are left, right, top and bottom in points, with slightly more space at
            // the top.
            var doc = new Document(PageSize.A4, 50, 50, 60, 50);
            // The writer has to be attached before doc.Open. It is also kept for the file
            // attachment at the end.
            var writer = PdfWriter.GetInstance(doc, fs);
            doc.Open();

            // All fonts are built-in Helvetica. The 14-point subtitle uses the same blue as the
            // table header row.
            var fTitel = FontFactory.GetFont("Helvetica-Bold", 18);
            var fSub = FontFactory.GetFont("Helvetica-Bold", 14, new BaseColor(25, 118, 210));
            var fNormal = FontFactory.GetFont("Helvetica", 10);
            var fBold = FontFactory.GetFont("Helvetica-Bold", 10);
            var fKlein = FontFactory.GetFont("Helvetica", 8);

            // === Kopf: Schuladresse links, Rechnung rechts ===
            var headerTable = new PdfPTable(2) { WidthPercentage = 100 };
            // The widths are relative: the sender address takes 60% and the invoice title block
            // takes 40%.
            headerTable.SetWidths(new float[] { 60, 40 });
            headerTable.DefaultCell.Border = Rectangle.NO_BORDER;

            // The left cell holds the owner and contact details. The school name is printed
            // separately in the right-hand block above the word "Rechnung".
            var absender = new Paragraph();
            absender.Add(new Chunk(inhaber + "\n", fKlein));
            absender.Add(new Chunk($"{strasse}\n{plz} {ort}\n", fKlein));
            absender.Add(new Chunk($"Tel: {telefon}\n{email}", fKlein));
            headerTable.AddCell(new PdfPCell(absender) { Border = Rectangle.NO_BORDER });

            var rechnungInfo = new Paragraph();
            rechnungInfo.Add(new Chunk(schulname + "\n", fSub));
            rechnungInfo.Add(new Chunk("Rechnung\n", fTitel));
            rechnungInfo.Add(new Chunk(re.RechnungsNr, fNormal));
            var rCell = new PdfPCell(rechnungInfo) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };
            headerTable.AddCell(rCell);

            doc.Add(headerTable);
            // A paragraph containing a single space serves as vertical spacing. The same spacer
            // recurs between all sections.
            doc.Add(new Paragraph(" "));

            // Zierlinie
            doc.Add(new iTextSharp.text.pdf.draw.LineSeparator(1f, 100f, BaseColor.LightGray, Element.ALIGN_LEFT, -2));
            doc.Add(new Paragraph(" "));

            // === Empfänger ===
            doc.Add(new Paragraph(re.EmpfaengerName ?? "", fBold));
            // The null-coalescing guard keeps a missing recipient name or address from reaching
            // the Paragraph constructor.
            doc.Add(new Paragraph(re.EmpfaengerAdresse ?? "", fNormal));
            // The member line appears only when MitgliedName is set.
            if (!string.IsNullOrEmpty(re.MitgliedName))
                doc.Add(new Paragraph("Mitglied: " + re.MitgliedName, fKlein));
            doc.Add(new Paragraph(" "));

            // === Datum-Box ===
            var datumBox = new PdfPTable(2) { WidthPercentage = 50, HorizontalAlignment = Element.ALIGN_LEFT };
            // The date box is half the page width and left-aligned, with label and value columns
            // of equal width.
            datumBox.SetWidths(new float[] { 50, 50 });
            datumBox.DefaultCell.Border = Rectangle.NO_BORDER;

            datumBox.AddCell(new PdfPCell(new Phrase("Rechnungsdatum:", fKlein)) { Border = Rectangle.NO_BORDER });
            // The stored date is printed as dd.MM.yyyy. If it failed to parse, the XML carries
            // today's date while the PDF still shows this text.
            datumBox.AddCell(new PdfPCell(new Phrase(RechnungDruck.Dat(re.Datum), fBold)) { Border = Rectangle.NO_BORDER });

            datumBox.AddCell(new PdfPCell(new Phrase("Zahlungsziel:", fKlein)) { Border = Rectangle.NO_BORDER });
            datumBox.AddCell(new PdfPCell(new Phrase(RechnungDruck.Dat(re.FaelligAm), fBold)) { Border = Rectangle.NO_BORDER });

            doc.Add(datumBox);
            doc.Add(new Paragraph(" "));

            // === Positionstabelle ===
            var pTable = new PdfPTable(5) { WidthPercentage = 100 };
            // These five relative widths sum to 85 and are scaled to the full table width.
            pTable.SetWidths(new float[] { 5, 40, 10, 15, 15 });

            // Kopfzeile
            var hdrColor = new BaseColor(25, 118, 210);
            // The header row is white bold text on the blue background, with no cell borders.
            var hdrFont = FontFactory.GetFont("Helvetica-Bold", 9, BaseColor.White);
            foreach (var h in new[] { "Pos", "Bezeichnung", "Menge", "Einzelpreis", "Gesamt" })
            {
                var cell = new PdfPCell(new Phrase(h, hdrFont))
                {
                    BackgroundColor = hdrColor,
                    Padding = 5,
                    Border = Rectangle.NO_BORDER
                };
                pTable.AddCell(cell);
            }

            // Zeilen
            bool alt = false;
            // alt toggles after each row, so rows alternate white and light grey, starting with
            // white.
            foreach (var pos in re.Positionen)
            {
                var bg = alt ? new BaseColor(245, 245, 245) : BaseColor.White;

                var c1 = new PdfPCell(new Phrase(pos.Pos.ToString(), fNormal)) { BackgroundColor = bg, Padding = 4, Border = Rectangle.NO_BORDER };
                var c2 = new PdfPCell(new Phrase(pos.Bezeichnung, fNormal)) { BackgroundColor = bg, Padding = 4, Border = Rectangle.NO_BORDER };
                // The "G" format prints no trailing zeros, so a quantity of 2 shows as "2" rather
                // than "2.00".
                var c3 = new PdfPCell(new Phrase(pos.Menge.ToString("G"), fNormal)) { BackgroundColor = bg, Padding = 4, Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };
                // F2 has no group separator, so the only dot is the decimal point, and swapping it
                // gives German notation. Example: 12.5 becomes "12.50 €", then "12,50 €".
                var c4 = new PdfPCell(new Phrase($"{pos.Einzelpreis:F2} €".Replace(".", ","), fNormal)) { BackgroundColor = bg, Padding = 4, Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };
                // This column shows the gross total per line, while the summary below starts from
                // the net amount.
                var c5 = new PdfPCell(new Phrase($"{pos.BruttoGesamt:F2} €".Replace(".", ","), fNormal)) { BackgroundColor = bg, Padding = 4, Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT };

                pTable.AddCell(c1); pTable.AddCell(c2); pTable.AddCell(c3); pTable.AddCell(c4); pTable.AddCell(c5);
                alt = !alt;
            }

            doc.Add(pTable);
            doc.Add(new Paragraph(" "));

            // === Summen ===
            var summTable = new PdfPTable(2) { WidthPercentage = 40, HorizontalAlignment = Element.ALIGN_RIGHT };
            // The summary table takes 40% of the width and sits at the right edge, under the price
            // columns.
            summTable.SetWidths(new float[] { 60, 40 });
            summTable.DefaultCell.Border = Rectangle.NO_BORDER;

            summTable.AddCell(new PdfPCell(new Phrase("Nettobetrag:", fNormal)) { Border = Rectangle.NO_BORDER });
            summTable.AddCell(new PdfPCell(new Phrase($"{re.Netto:F2} €".Replace(".", ","), fNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });

            summTable.AddCell(new PdfPCell(new Phrase("MwSt:", fNormal)) { Border = Rectangle.NO_BORDER });
            summTable.AddCell(new PdfPCell(new Phrase($"{re.MwstBetrag:F2} €".Replace(".", ","), fNormal)) { Border = Rectangle.NO_BORDER, HorizontalAlignment = Element.ALIGN_RIGHT });

            // A top border on both cells draws the rule above the grand total.
            summTable.AddCell(new PdfPCell(new Phrase("Gesamtbetrag:", fBold)) { Border = Rectangle.TOP_BORDER, Padding = 4 });
            summTable.AddCell(new PdfPCell(new Phrase($"{re.Brutto:F2} €".Replace(".", ","), fBold)) { Border = Rectangle.TOP_BORDER, Padding = 4, HorizontalAlignment = Element.ALIGN_RIGHT });

            doc.Add(summTable);

            // === Zahlungshinweis (hervorgehoben) ===
            if (!string.IsNullOrEmpty(iban))
            {
                doc.Add(new Paragraph(" "));
                // A one-cell table is used so that the notice can have a tinted background and a
                // thick green bar on its left only.
                var payTable = new PdfPTable(1) { WidthPercentage = 100 };
                var payDesc = new PdfPCell();

                payDesc.BackgroundColor = new BaseColor(232, 245, 233);
                payDesc.Border = Rectangle.LEFT_BORDER;
                payDesc.BorderColor = new BaseColor(46, 125, 50);
                payDesc.BorderWidth = 3f;
                payDesc.Padding = 8;
                // Replace runs only on the amount string, before the due date is appended, so the
                // dots in the dd.MM.yyyy date stay intact. Example: 119 becomes "119,00 €".
                payDesc.AddElement(new Paragraph($"Bitte überweisen Sie {re.Brutto:F2} €".Replace(".", ",") + $" bis zum {RechnungDruck.Dat(re.FaelligAm)}.", fBold));
                payDesc.AddElement(new Paragraph("Bank: " + bank, fNormal));
                payDesc.AddElement(new Paragraph("IBAN: " + iban, fNormal));
                payDesc.AddElement(new Paragraph("BIC: " + bic, fNormal));
                // The payment reference combines the invoice number and recipient name, which lets
                // an incoming transfer be matched to this invoice.
                payDesc.AddElement(new Paragraph($"Verwendungszweck: {re.RechnungsNr} / {re.EmpfaengerName}", fNormal));
                payTable.AddCell(payDesc);
                doc.Add(payTable);
            }

            doc.Add(new Paragraph(" "));

            // === Footer ===
            doc.Add(new iTextSharp.text.pdf.draw.LineSeparator(1f, 100f, BaseColor.LightGray, Element.ALIGN_LEFT, -2));
            // The footer repeats the school's contact data in one line. The tax number follows
            // only when it is present.
            doc.Add(new Paragraph($"{schulname} • {strasse} • {plz} {ort} • Tel: {telefon} • {email}", fKlein));
            if (!string.IsNullOrEmpty(steuernummer))
                doc.Add(new Paragraph("St.-Nr.: " + steuernummer, fKlein));
            doc.Add(new Paragraph("ZUGFeRD 2.3 EN16931 | Elektronische Rechnung gemäß EU-Richtlinie 2014/55/EU", fKlein));

            // ===== ZUGFeRD XML als Anhang einbetten =====
            var embeddedFile = PdfFileSpecification.FileEmbedded(writer, "factur-x.xml", "factur-x.xml", xmlBytes);
            // The attachment has to be added while the document is still open, before Close writes
            // the final PDF structure.
            writer.AddFileAttachment("ZUGFeRD Invoice", embeddedFile);

            // Close finishes the PDF and writes it to the file stream, which the using declaration
            // then disposes when the method returns.
            doc.Close();
        }
    }
}
