/*
 * Turns a Nexi payment CSV export into bookings and then archives the file. ParseImportFile first
 * checks the configured ledger account. It then reads every row into DataNexi and drops the first
 * three data rows. Rows with a date in SHIP and the text "Zahlung beantragt" in TOTAL are filled
 * in by bucheCapture and saved through ClearingBuchungsautomat. The settings object and
 * _Buchungsdatum are shared fields: ParseImportFile sets the date before bucheCapture reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LINQtoCSV;
using System.IO;
using Desk.Buchungsimport.IPlugIn;
using Desk.Buchungsimport.ClearingBasic;

namespace Desk.Buchungsimport.PlugIn.Nexi
{
    public class Kreditkarte : IDeskPlugIn
    {
        private MySettings settings = new MySettings();

        private const string plugInName = "Nexi";
        private const string plugInVersion = "9.0.0.1";
        private const string plugInValidFileExtension = ".csv";

        public String Name
        {
            get
            {
                return plugInName;
            }
        }
        public String Version
        {
            get
            {
                return plugInVersion;
            }
        }
        public String ValidFileExtension
        {
            get
            {
                return plugInValidFileExtension;
            }
        }
        public System.Drawing.Image Icon
        {
            get
            {
                // Each call returns a new blank 40x32 bitmap.
                return new System.Drawing.Bitmap(40, 32);
            }
        }
        public Type SettingsType
        {
            get
            {
                return typeof(MySettings);
            }
        }

        /// <summary>
        /// Passed to GetBelIDByOrderID to look up the invoice for each row; nothing in this class
        /// assigns it.
        /// </summary>
        public String TransactionIDFieldName { get; set; }

        object IDeskPlugIn.Settings
        {
            get
            {
                return settings;
            }
            set
            {
                // A value that is not a MySettings becomes null here, so the next ParseImportFile
                // fails on settings.Sachkonto and returns the -1 result from its catch.
                settings = value as MySettings;
            }
        }

        public ParseImportFileResult ParseImportFile(String Filename, DateTime Buchungsdatum, string config)
        {
            // The config string is ignored; both overloads behave the same.
            return this.ParseImportFile(Filename, Buchungsdatum);
        }

        public ParseImportFileResult ParseImportFile(String Filename, DateTime Buchungsdatum)
        {
            // Stored in a field because bucheCapture reads it for every booking; the value stays
            // set between calls.
            _Buchungsdatum = Buchungsdatum;

            List<DataNexi> NexiZahlungen = new List<DataNexi>();

            try
            {
                string parseCase = "";
                string SachkontenError = string.Empty;
                var sachkonten = new List<string>();
                sachkonten.Add(settings.Sachkonto);
                // The validator reports through the ref string. A non-empty message stops the
                // import before the file is read, and the file stays where it is.
                SachkontenValidator.exists(sachkonten, ref SachkontenError);
                if (!string.IsNullOrEmpty(SachkontenError))
                {
                    return new ParseImportFileResult(-1, null, SachkontenError);
                }

                //Datei einlesen:
                CsvFileDescription inputFileDescription = new CsvFileDescription
                {
                    EnforceCsvColumnAttribute = true,
                    SeparatorChar = ';',
                    QuoteAllFields = false,
                    FirstLineHasColumnNames = true,
                    IgnoreUnknownColumns = true,
                    TextEncoding = Encoding.UTF8
                };

                //Dokument parsen
                CsvContext cc = new CsvContext();
                // Skip(3) drops three rows after the header line. ToList reads the whole file
                // here, inside the try, so CSV errors end up in the catch.
                NexiZahlungen = cc.Read<DataNexi>(Filename, inputFileDescription).Skip(3).ToList();

                // Must run before any save call in the loop; parseCase is always empty.
                ClearingBuchungsautomat.Init(parseCase, Filename, Name, settings.SitzungName);

                foreach (DataNexi line in NexiZahlungen)
                {
                    BuchungsTransferObject btoEinzel = new BuchungsTransferObject();
                    DateTime dt;

                    // Rows whose SHIP does not parse under the current culture are skipped without
                    // a message; the parsed date is not used.
                    if (!DateTime.TryParse(line.Ship, out dt))
                    {
                        continue;
                    }

                    // Data2String always returns an empty string, so every save gets an empty
                    // query string.
                    string queryString = Data2String(line);

                    // Exact, case-sensitive match on the TOTAL column; rows with any other text
                    // are read but not booked.
                    if (line.TransactionAmount == "Zahlung beantragt")
                    {
                        //Buchung erfassen (Einzelbuchung)
                        bucheCapture(btoEinzel, line);
                        ClearingBuchungsautomat.save(btoEinzel, queryString);
                    }
                }

                string archivPath = Path.Combine(Path.GetDirectoryName(Filename), "Archiv");
                if (!Directory.Exists(archivPath)) Directory.CreateDirectory(archivPath);
                string archivFile = Path.Combine(archivPath, Path.GetFileName(Filename));
                // If a file with this name is already archived, a timestamp is added to the name,
                // for example export.csv becomes export_<yyyyMMddHHmmssfff>.csv, so File.Move does
                // not hit an existing target.
                if (File.Exists(archivFile)) archivFile = Path.Combine(archivPath, Path.GetFileNameWithoutExtension(Filename) + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(Filename));
                // Reached only after every row has been processed; an exception earlier leaves the
                // file in place.
                File.Move(Filename, archivFile);
                return new ParseImportFileResult(ClearingBuchungsautomat.Sitzung, null, null);
            }
            catch (Exception ex)
            {
                // Errors are returned with session -1 instead of being thrown to the host.
                return new ParseImportFileResult(-1, ex, null);
            }
        }

        private DateTime _Buchungsdatum = default(System.DateTime);

        private void bucheCapture(BuchungsTransferObject Buchung, DataNexi line)
        {
            // PAYDATE is parsed with the current culture, both here and for Belegdatum below.
            int intPeriode = BasicTools.Date2Periode(Convert.ToDateTime(line.PAYDATE));
            ClearingBuchung.BelegInfo belID = BasicTools.GetBelIDByOrderID(line.TransactionID, TransactionIDFieldName);

            Buchung.SitzungsName = this.settings.SitzungName;
            Buchung.Buchungsmemo = line.TransactionID + " " + line.Method + " " + line.Brand;
            Buchung.Buchungstext = "Zahlungseingang";
            // Cut to 20 characters: a 25-character ID keeps its first 20.
            Buchung.Belegnummer = line.TransactionID.Length > 20 ? line.TransactionID.Substring(0, 20) : line.TransactionID;
            // Parsed with the culture named in settings, so with "de" the text "12,50" becomes
            // 12.50. An unknown culture name throws, and the catch turns that into the -1 result.
            Buchung.Betrag = Convert.ToDecimal(line.LIB, System.Globalization.CultureInfo.GetCultureInfo(this.settings.culture));
            Buchung.BetragEW = Buchung.Betrag;
            Buchung.Periode = intPeriode;
            Buchung.Belegdatum = Convert.ToDateTime(line.PAYDATE);
            Buchung.Buchungsdatum = this._Buchungsdatum;

            // An invoice that fails the WKZ check is handled like a missing invoice, and the text
            // gets a "WKZ DIF" prefix with the recipient.
            if (!BuchungValidator.checkWKZ(belID))
            {
                belID.BelID = 0; //Rechnung mit falscher WKZ wird als nicht gefunden deklariert
                Buchung.Buchungstext = "WKZ DIF " + belID.Rechnungsempfaenger + " " + Buchung.Buchungstext;
            }

            // Without an invoice, the amount goes from Sachkonto to Klaerungskonto; with one, the
            // credit side is the invoice recipient, and the account types and Attribut differ.
            if (belID.BelID == 0)
            {
                //keine Rechnung gefunden
                Buchung.KontoSoll = this.settings.Sachkonto;
                Buchung.KontoSollTyp = 3;
                Buchung.KontoHaben = this.settings.Klaerungskonto;
                Buchung.KontoHabenTyp = 3;
                Buchung.Attribut = 521;
            }
            else
            {
                //Rechnung gefunden
                Buchung.Adresse = belID.AdressHandle;
                Buchung.KontoSoll = this.settings.Sachkonto;
                Buchung.KontoSollTyp = 3;
                Buchung.KontoHaben = belID.Rechnungsempfaenger;
                Buchung.KontoHabenTyp = 1;
                Buchung.Attribut = 41;

                Buchung.OPNummer = belID.BelegnummerFormatiert;

                // Open-item fields are filled only when the FibuTan has no OP number yet. Due date
                // and date are set to now; otherwise the OP fields stay unset.
                if (string.IsNullOrEmpty(BasicTools.GetOPNummer(belID.FibuTan)))
                {
                    //OPs neu anlegen
                    Buchung.OPBetrag = Buchung.Betrag;
                    Buchung.OPInkassoart = this.settings.OPInkassoart;
                    Buchung.OPFaelligkeit = System.DateTime.Now;
                    Buchung.OPDatum = System.DateTime.Now;
                }
            }
        }

        private String Data2String(DataNexi line)
        {
            return string.Empty;
        }
    }

    public class MySettings
    {
        /// <summary>
        /// Category and DisplayName group and label these properties in a property editor; culture
        /// must be a name that GetCultureInfo accepts.
        /// </summary>
        [System.ComponentModel.Category("Dateiformat de/en")]
        [System.ComponentModel.DisplayName("Ländereinstellung")]
        public string culture { get; set; }

        [System.ComponentModel.Category("Sachkonten")]
        [System.ComponentModel.DisplayName("Klärungskonto")]
        public string Klaerungskonto { get; set; }

        [System.ComponentModel.Category("Sachkonten")]
        public string Sachkonto { get; set; }
        [System.ComponentModel.Category("Buchungserfassung")]
        [System.ComponentModel.DisplayName("OP Inkassoart")]
        public string OPInkassoart { get; set; }
        [System.ComponentModel.Category("Buchungserfassung")]
        [System.ComponentModel.DisplayName("Name der Sitzung")]
        public string SitzungName { get; set; }
    }
    /// <summary>
    /// Every column is read as a string and matched by header name, because the description
    /// enforces CsvColumn attributes; other columns are ignored.
    /// </summary>
    internal class DataNexi
    {
        [CsvColumn(Name = "Id")]
        public string TransactionID { get; set; }
        [CsvColumn(Name = "REF")]
        public string Ref { get; set; }
        [CsvColumn(Name = "ORDER")]
        public string OrderDate { get; set; }
        [CsvColumn(Name = "STATUS")]
        public string STATUS { get; set; }
        [CsvColumn(Name = "LIB")]
        public string LIB { get; set; }
        [CsvColumn(Name = "ACCEPT")]
        public string Accept { get; set; }
        [CsvColumn(Name = "NCID")]
        public string NCID { get; set; }
        [CsvColumn(Name = "NCSTER")]
        public string NCSTER { get; set; }
        [CsvColumn(Name = "PAYDATE")]
        public string PAYDATE { get; set; }
        [CsvColumn(Name = "CIE")]
        public string CIE { get; set; }
        [CsvColumn(Name = "NAME")]
        public string NAME { get; set; }
        [CsvColumn(Name = "COUNTRY")]
        public string COUNTRY { get; set; }
        /// <summary>
        /// Holds status text, not an amount: ParseImportFile compares it with "Zahlung beantragt",
        /// and the amount comes from LIB.
        /// </summary>
        [CsvColumn(Name = "TOTAL")]
        public string TransactionAmount { get; set; }
        [CsvColumn(Name = "CUR")]
        public string CUR { get; set; }
        /// <summary>
        /// Must parse as a date, or ParseImportFile skips the row.
        /// </summary>
        [CsvColumn(Name = "SHIP")]
        public string Ship { get; set; }
        [CsvColumn(Name = "TAX")]
        public string Tax { get; set; }
        [CsvColumn(Name = "METHOD")]
        public string Method { get; set; }
        [CsvColumn(Name = "BRAND")]
        public string Brand { get; set; }



    }
}
