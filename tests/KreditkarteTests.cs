/*
 * Runs the Kreditkarte plug-in against a throwaway XML database and Nexi CSV file, checking stored
 * bookings, archiving and error results. Importiere seeds both, configures the plug-in as the host
 * does and calls ParseImportFile; tests read results back through Datenbank.Laden, so Importiere
 * must set the static Datenbank.Datei first.
 */
using System;
using System.IO;
using System.Linq;
using Desk.Buchungsimport.ClearingBasic;
using Desk.Buchungsimport.IPlugIn;
using Xunit;

namespace Desk.Buchungsimport.PlugIn.Nexi.Tests
{
    public class KreditkarteTests : IDisposable
    {
        /// <summary>
        /// {0} takes the Sachkonto under test; expected bookings show Klaerungskonto 1590 where no
        /// invoice in the lead currency matches.
        /// </summary>
        private const string Einstellungen = "<MySettings><culture>de-DE</culture><Klaerungskonto>1590</Klaerungskonto>"
            + "<Sachkonto>{0}</Sachkonto><OPInkassoart>K</OPInkassoart><SitzungName>Nexi</SitzungName></MySettings>";

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own folder, deleted again in
        /// Dispose.
        /// </summary>
        private readonly string ordner = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        private ParseImportFileResult Importiere(string sachkonto, string datei)
        {
            Directory.CreateDirectory(ordner);
            Datenbank.Datei = Path.Combine(ordner, "Desk.xml");
            // Only 1360 exists, which is why importing with 1361 fails.
            var datenbank = new Datenbank { Sachkonten = { "1360" } };
            datenbank.Belege.Add(new ClearingBuchung.BelegInfo { BelID = 1, Bestellnummer = "A1", BelegnummerFormatiert = "RE-1", Rechnungsempfaenger = "10001", FibuTan = 11, WKZ = "EUR" });
            datenbank.Belege.Add(new ClearingBuchung.BelegInfo { BelID = 2, Bestellnummer = "A2", BelegnummerFormatiert = "RE-2", Rechnungsempfaenger = "10002", FibuTan = 12, WKZ = "USD" });
            // Invoice 3 carries order A4, so no invoice matches A3; FibuTan 13 is the only one
            // with an open item.
            datenbank.Belege.Add(new ClearingBuchung.BelegInfo { BelID = 3, Bestellnummer = "A4", BelegnummerFormatiert = "RE-3", Rechnungsempfaenger = "10003", FibuTan = 13, WKZ = "EUR" });
            datenbank.OffenePosten.Add(new OffenerPosten { FibuTan = 13, OPNummer = "OP-3" });
            datenbank.Speichern();
            // Only A1 12,50, A2, A3 and A4 are expected as bookings, not the S rows, the cancelled
            // A1 or the A1 without shipping date.
            File.WriteAllText(Path.Combine(ordner, "Nexi.csv"), "Id;LIB;PAYDATE;TOTAL;SHIP\n"
                + string.Concat(Enumerable.Repeat("S;1;2026-11-02;Zahlung beantragt;2026-11-03\n", 3))
                + "A1;12,50;2026-11-02;Zahlung beantragt;2026-11-03\nA2;20;2026-11-02;Zahlung beantragt;2026-11-03\n"
                + "A3;30;2026-11-02;Zahlung beantragt;2026-11-03\nA4;40;2026-11-02;Zahlung beantragt;2026-11-03\n"
                + "A1;50;2026-11-02;Storniert;2026-11-03\nA1;60;2026-11-02;Zahlung beantragt;\n");

            IDeskPlugIn plugIn = new Kreditkarte();
            plugIn.Settings = new System.Xml.Serialization.XmlSerializer(plugIn.SettingsType)
                .Deserialize(new StringReader(string.Format(Einstellungen, sachkonto)));
            // Names the BelegInfo property holding the order numbers A1, A2 and A4.
            plugIn.TransactionIDFieldName = "Bestellnummer";
            return plugIn.ParseImportFile(Path.Combine(ordner, datei), new DateTime(2026, 11, 30), null);
        }

        public void Dispose()
        {
            Directory.Delete(ordner, true);
        }

        [Fact]
        public void BuchtBeantragteZahlungenUndArchiviertDieDatei()
        {
            ParseImportFileResult ergebnis = Importiere("1360", "Nexi.csv");

            Assert.Null(ergebnis.Exception);
            // Invariant formatting prints 12.50 with a point, and an empty OPNummer leaves two
            // spaces in a row.
            var buchungen = Datenbank.Laden().Sitzungen.Single(s => s.Nummer == ergebnis.Sitzung).Buchungen
                .Select(b => FormattableString.Invariant($"{b.Belegnummer} {b.Betrag} {b.KontoHaben} {b.Attribut} {b.OPNummer} {b.OPBetrag} {b.Buchungstext}"));
            Assert.Equal(new[]
            {
                "A1 12.50 10001 41 RE-1 12.50 Zahlungseingang",
                "A2 20 1590 521  0 WKZ DIF 10002 Zahlungseingang",
                "A3 30 1590 521  0 Zahlungseingang",
                "A4 40 10003 41 RE-3 0 Zahlungseingang",
            }, buchungen);
            Assert.False(File.Exists(Path.Combine(ordner, "Nexi.csv")));
            Assert.True(File.Exists(Path.Combine(ordner, "Archiv", "Nexi.csv")));
        }

        [Fact]
        public void ArchiviertNebenGleichnamigerDatei()
        {
            // An archive file of the same name already exists, so two files afterwards means it
            // was kept and not overwritten.
            Directory.CreateDirectory(Path.Combine(ordner, "Archiv"));
            File.WriteAllText(Path.Combine(ordner, "Archiv", "Nexi.csv"), "");

            Assert.Null(Importiere("1360", "Nexi.csv").Exception);
            Assert.Equal(2, Directory.GetFiles(Path.Combine(ordner, "Archiv")).Length);
        }

        [Fact]
        public void MeldetFehlendesSachkontoOhneSitzung()
        {
            ParseImportFileResult ergebnis = Importiere("1361", "Nexi.csv");

            // A missing Sachkonto gives session -1 with the account in Fehler, creates no session
            // and leaves the import file in place.
            Assert.Equal(-1, ergebnis.Sitzung);
            Assert.Contains("1361", ergebnis.Fehler);
            Assert.Empty(Datenbank.Laden().Sitzungen);
            Assert.True(File.Exists(Path.Combine(ordner, "Nexi.csv")));
        }

        [Fact]
        public void MeldetFehlendeDatei()
        {
            ParseImportFileResult ergebnis = Importiere("1360", "Fehlt.csv");

            Assert.Equal(-1, ergebnis.Sitzung);
            // A missing import file comes back in the result as FileNotFoundException instead of
            // being thrown.
            Assert.IsType<FileNotFoundException>(ergebnis.Exception);
        }
    }
}
