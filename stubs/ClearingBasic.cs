// Plain stand-in for the host's booking library over its accounting database, which can't be had here:
// the database is one XML file (Datenbank.Datei), read and written whole with XmlSerializer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Desk.Buchungsimport.ClearingBasic
{
    public class Datenbank
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(Datenbank));

        public static string Datei { get; set; }

        public string Leitwaehrung { get; set; } = "EUR";
        public List<string> Sachkonten { get; set; } = new List<string>();
        public List<ClearingBuchung.BelegInfo> Belege { get; set; } = new List<ClearingBuchung.BelegInfo>();
        public List<OffenerPosten> OffenePosten { get; set; } = new List<OffenerPosten>();
        public List<Sitzung> Sitzungen { get; set; } = new List<Sitzung>();

        public static Datenbank Laden()
        {
            if (!File.Exists(Datei)) return new Datenbank();
            using (var stream = File.OpenRead(Datei)) return (Datenbank)serializer.Deserialize(stream);
        }

        public void Speichern()
        {
            using (var stream = File.Create(Datei)) serializer.Serialize(stream, this);
        }
    }

    public class OffenerPosten
    {
        public int FibuTan { get; set; }
        public string OPNummer { get; set; }
    }

    public class Sitzung
    {
        public int Nummer { get; set; }
        public string Name { get; set; }
        public string Datei { get; set; }
        public string PlugIn { get; set; }
        public List<BuchungsTransferObject> Buchungen { get; set; } = new List<BuchungsTransferObject>();
    }

    public class ClearingBuchung
    {
        public class BelegInfo
        {
            public int BelID { get; set; }
            public string Bestellnummer { get; set; }
            public string BelegnummerFormatiert { get; set; }
            public string Rechnungsempfaenger { get; set; }
            public int AdressHandle { get; set; }
            public int FibuTan { get; set; }
            public string WKZ { get; set; }
        }
    }

    public class BuchungsTransferObject
    {
        public string SitzungsName { get; set; }
        public string Buchungsmemo { get; set; }
        public string Buchungstext { get; set; }
        public string Belegnummer { get; set; }
        public decimal Betrag { get; set; }
        public decimal BetragEW { get; set; }
        public int Periode { get; set; }
        public DateTime Belegdatum { get; set; }
        public DateTime Buchungsdatum { get; set; }
        public string KontoSoll { get; set; }
        public int KontoSollTyp { get; set; }
        public string KontoHaben { get; set; }
        public int KontoHabenTyp { get; set; }
        public int Attribut { get; set; }
        public int Adresse { get; set; }
        public string OPNummer { get; set; }
        public decimal OPBetrag { get; set; }
        public string OPInkassoart { get; set; }
        public DateTime OPFaelligkeit { get; set; }
        public DateTime OPDatum { get; set; }
        public string QueryString { get; set; }
    }

    public static class ClearingBuchungsautomat
    {
        public static int Sitzung { get; private set; }

        public static void Init(string parseCase, string datei, string plugIn, string sitzungName)
        {
            var datenbank = Datenbank.Laden();
            Sitzung = datenbank.Sitzungen.Select(s => s.Nummer).DefaultIfEmpty().Max() + 1;
            datenbank.Sitzungen.Add(new Sitzung { Nummer = Sitzung, Name = sitzungName, Datei = datei, PlugIn = plugIn });
            datenbank.Speichern();
        }

        public static void save(BuchungsTransferObject buchung, string queryString)
        {
            var datenbank = Datenbank.Laden();
            buchung.QueryString = queryString;
            datenbank.Sitzungen.Single(s => s.Nummer == Sitzung).Buchungen.Add(buchung);
            datenbank.Speichern();
        }
    }

    public static class BasicTools
    {
        public static int Date2Periode(DateTime datum)
        {
            return datum.Month;
        }

        public static ClearingBuchung.BelegInfo GetBelIDByOrderID(string orderID, string feldName)
        {
            var feld = typeof(ClearingBuchung.BelegInfo).GetProperty(feldName);
            return Datenbank.Laden().Belege.FirstOrDefault(b => Convert.ToString(feld.GetValue(b)) == orderID)
                ?? new ClearingBuchung.BelegInfo();
        }

        public static string GetOPNummer(int fibuTan)
        {
            return Datenbank.Laden().OffenePosten.FirstOrDefault(o => o.FibuTan == fibuTan)?.OPNummer ?? string.Empty;
        }
    }

    public static class BuchungValidator
    {
        public static bool checkWKZ(ClearingBuchung.BelegInfo beleg)
        {
            return beleg.BelID == 0 || beleg.WKZ == Datenbank.Laden().Leitwaehrung;
        }
    }

    public static class SachkontenValidator
    {
        public static void exists(List<string> sachkonten, ref string fehler)
        {
            var vorhanden = Datenbank.Laden().Sachkonten;
            foreach (string konto in sachkonten.Where(k => !vorhanden.Contains(k)))
            {
                fehler += "Das Sachkonto '" + konto + "' ist nicht angelegt. ";
            }
        }
    }
}
