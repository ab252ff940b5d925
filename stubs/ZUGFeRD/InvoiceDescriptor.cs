/*
 * Small stand-in for the ZUGFeRD-csharp library, which is not served here. It has only the members
 * ZugferdService calls. Each call turns its values into a part of a UN/CEFACT Cross Industry Invoice
 * (EN 16931 profile), and Save puts the parts together and writes them as XML.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD
{
    public enum CurrencyCodes { EUR }
    public enum CountryCodes { DE }
    public enum TaxRegistrationSchemeID { VA, FC }
    public enum PaymentMeansTypeCodes { SEPACreditTransfer = 58 }
    public enum QuantityCodes { C62 }
    public enum TaxTypes { VAT }
    public enum TaxCategoryCodes { AE, E, S }
    public enum ZUGFeRDVersion { Version23 }
    public enum Profile { EN16931 }

    public class InvoiceDescriptor
    {
        static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",
            Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
            Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        string _nr = "";
        DateTime _datum;
        CurrencyCodes _waehrung;
        XElement[]? _verkaeufer, _kaeufer;
        XElement?[]? _zahlart;
        XElement? _kontakt, _konto, _bank, _summen;
        readonly List<XElement> _steuerNr = new(), _positionen = new(), _steuern = new(), _bedingungen = new();

        public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency,
            string reference)
            => new() { _nr = invoiceNo, _datum = invoiceDate, _waehrung = currency };

        public void SetSeller(string name, string postcode, string city, string street, CountryCodes country)
            => _verkaeufer = Partei(name, postcode, city, street, country);

        public void SetSellerContact(string name, string? orgunit, string emailAddress, string phoneno, string? faxno)
            => _kontakt = new XElement(Ram + "DefinedTradeContact", E("PersonName", name), E("DepartmentName", orgunit),
                Kanal("TelephoneUniversalCommunication", "CompleteNumber", phoneno),
                Kanal("FaxUniversalCommunication", "CompleteNumber", faxno),
                Kanal("EmailURIUniversalCommunication", "URIID", emailAddress));

        public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID schemeID)
            => _steuerNr.Add(new XElement(Ram + "SpecifiedTaxRegistration",
                new XElement(Ram + "ID", new XAttribute("schemeID", schemeID), no)));

        public void SetBuyer(string name, string postcode, string city, string street, CountryCodes country)
            => _kaeufer = Partei(name, postcode, city, street, country);

        /// <summary>
        /// This stub drops creditorId and mandateId. The library writes them into the payment means
        /// as creditor reference and direct-debit mandate.
        /// </summary>
        public void SetPaymentMeans(PaymentMeansTypeCodes paymentCode, string information,
            string? creditorId, string? mandateId)
            => _zahlart = new[] { E("TypeCode", ((int)paymentCode).ToString(CultureInfo.InvariantCulture)),
                E("Information", information) };

        public void AddCreditorFinancialAccount(string iban, string bic, string? id, string? bankCode,
            string? bankName, string name)
        {
            _konto = new XElement(Ram + "PayeePartyCreditorFinancialAccount", E("IBANID", iban), E("AccountName", name));
            _bank = string.IsNullOrEmpty(bic) ? null
                : new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution", E("BICID", bic));
        }

        public void AddTradePaymentTerms(string description, DateTime? dueDate)
            => _bedingungen.Add(new XElement(Ram + "SpecifiedTradePaymentTerms", E("Description", description),
                dueDate == null ? null : new XElement(Ram + "DueDateDateTime", Datum(dueDate.Value))));

        /// <summary>
        /// This stub ignores unitQuantity and grossUnitPrice. The library writes them on the line
        /// as basis quantity and gross price.
        /// </summary>
        public void AddTradeLineItem(string name, decimal netUnitPrice, QuantityCodes unitCode, string description,
            decimal? unitQuantity, decimal? grossUnitPrice, decimal billedQuantity, decimal? lineTotalAmount,
            TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
            => _positionen.Add(new XElement(Ram + "IncludedSupplyChainTradeLineItem",
                new XElement(Ram + "AssociatedDocumentLineDocument", E("LineID", (_positionen.Count + 1).ToString(CultureInfo.InvariantCulture))),
                new XElement(Ram + "SpecifiedTradeProduct", new XElement(Ram + "Name", name), E("Description", description)),
                new XElement(Ram + "SpecifiedLineTradeAgreement",
                    new XElement(Ram + "NetPriceProductTradePrice", E("ChargeAmount", Zahl(netUnitPrice, "0.00##")))),
                new XElement(Ram + "SpecifiedLineTradeDelivery",
                    new XElement(Ram + "BilledQuantity", new XAttribute("unitCode", unitCode), Zahl(billedQuantity, "0.####"))),
                new XElement(Ram + "SpecifiedLineTradeSettlement", Steuer(null, null, taxType, categoryCode, taxPercent),
                    new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation",
                        E("LineTotalAmount", Zahl(lineTotalAmount ?? netUnitPrice * billedQuantity))))));

        public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
            TaxCategoryCodes categoryCode, string? exemptionReason = null)
            => _steuern.Add(Steuer(taxAmount, basisAmount, typeCode, categoryCode, percent, exemptionReason));

        public void SetTotals(decimal? lineTotalAmount, decimal? chargeTotalAmount, decimal? allowanceTotalAmount,
            decimal? taxBasisAmount, decimal? taxTotalAmount, decimal? grandTotalAmount, decimal? totalPrepaidAmount,
            decimal? duePayableAmount, decimal? roundingAmount)
            => _summen = new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                E("LineTotalAmount", Zahl(lineTotalAmount)), E("ChargeTotalAmount", Zahl(chargeTotalAmount)),
                E("AllowanceTotalAmount", Zahl(allowanceTotalAmount)), E("TaxBasisTotalAmount", Zahl(taxBasisAmount)),
                taxTotalAmount == null ? null
                    : new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", _waehrung), Zahl(taxTotalAmount)),
                E("RoundingAmount", Zahl(roundingAmount)), E("GrandTotalAmount", Zahl(grandTotalAmount)),
                E("TotalPrepaidAmount", Zahl(totalPrepaidAmount)), E("DuePayableAmount", Zahl(duePayableAmount)));

        /// <summary>
        /// This stub ignores version and profile and always writes one layout with the EN 16931
        /// guideline ID. The library picks its writer and the guideline ID from both arguments.
        /// </summary>
        public void Save(Stream stream, ZUGFeRDVersion version, Profile profile)
        {
            var xml = new XElement(Rsm + "CrossIndustryInvoice",
                new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram),
                new XAttribute(XNamespace.Xmlns + "udt", Udt),
                new XElement(Rsm + "ExchangedDocumentContext", new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter",
                    E("ID", "urn:cen.eu:en16931:2017"))),
                new XElement(Rsm + "ExchangedDocument", new XElement(Ram + "ID", _nr), E("TypeCode", "380"),
                    new XElement(Ram + "IssueDateTime", Datum(_datum))),
                new XElement(Rsm + "SupplyChainTradeTransaction", _positionen,
                    new XElement(Ram + "ApplicableHeaderTradeAgreement",
                        new XElement(Ram + "SellerTradeParty", _verkaeufer?[0], _kontakt, _verkaeufer?[1], _steuerNr),
                        new XElement(Ram + "BuyerTradeParty", (object?)_kaeufer)),
                    new XElement(Ram + "ApplicableHeaderTradeDelivery"),
                    new XElement(Ram + "ApplicableHeaderTradeSettlement", E("InvoiceCurrencyCode", _waehrung.ToString()),
                        _zahlart == null ? null : new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans", _zahlart, _konto, _bank),
                        _steuern, _bedingungen, _summen)));
            using var w = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) });
            xml.Save(w);
        }

        static XElement[] Partei(string name, string postcode, string city, string street, CountryCodes country) =>
            new[] { new XElement(Ram + "Name", name), new XElement(Ram + "PostalTradeAddress", E("PostcodeCode", postcode),
                E("LineOne", street), E("CityName", city), E("CountryID", country.ToString())) };

        static XElement Steuer(decimal? betrag, decimal? basis, TaxTypes typ, TaxCategoryCodes kategorie, decimal prozent,
            string? befreiungsgrund = null) =>
            new(Ram + "ApplicableTradeTax", E("CalculatedAmount", Zahl(betrag)), E("TypeCode", typ.ToString()),
                E("ExemptionReason", befreiungsgrund), E("BasisAmount", Zahl(basis)), E("CategoryCode", kategorie.ToString()),
                E("RateApplicablePercent", Zahl(prozent, "0.####")));

        static XElement Datum(DateTime d) =>
            new(Udt + "DateTimeString", new XAttribute("format", "102"), d.ToString("yyyyMMdd", CultureInfo.InvariantCulture));

        static XElement? Kanal(string name, string feld, string? wert) =>
            string.IsNullOrEmpty(wert) ? null : new XElement(Ram + name, E(feld, wert));

        static XElement? E(string name, string? wert) => string.IsNullOrEmpty(wert) ? null : new XElement(Ram + name, wert);

        static string? Zahl(decimal? d, string format = "0.00") => d?.ToString(format, CultureInfo.InvariantCulture);
    }
}
