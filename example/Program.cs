// Does the Desk Buchungsimport host's part: lists the plug-in, hands it its settings and one import file.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Desk.Buchungsimport.ClearingBasic;
using Desk.Buchungsimport.IPlugIn;
using Desk.Buchungsimport.PlugIn.Nexi;

namespace NexiImport
{
    internal static class Program
    {
        /// <summary>
        /// Returns 0 on success, 1 when the import reports an error, 2 on too few arguments.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("mono NexiImport.exe DATENBANK.xml EINSTELLUNGEN.xml IMPORTDATEI.csv FELDNAME");
                return 2;
            }
            // Datenbank.Datei is static and read by every database call, so it must be set before
            // the plug-in runs.
            Datenbank.Datei = args[0];

            IDeskPlugIn plugIn = new Kreditkarte();
            Console.WriteLine("PlugIn {0} {1} {2} Icon {3}", plugIn.Name, plugIn.Version, plugIn.ValidFileExtension, plugIn.Icon.Size);
            using (var stream = File.OpenRead(args[1]))
            {
                // The settings file must match the plug-in's SettingsType, else Deserialize
                // throws.
                plugIn.Settings = new XmlSerializer(plugIn.SettingsType).Deserialize(stream);
            }
            plugIn.TransactionIDFieldName = args[3];

            ParseImportFileResult ergebnis = plugIn.ParseImportFile(args[2], DateTime.Today, null);
            // A negative session number marks failure; Fehler is printed if set, else the
            // exception.
            if (ergebnis.Sitzung < 0)
            {
                Console.WriteLine(ergebnis.Fehler ?? ergebnis.Exception.ToString());
                return 1;
            }
            Console.WriteLine("Sitzung {0}", ergebnis.Sitzung);
            // Reloads the database to list the bookings stored under the new session number.
            foreach (var b in Datenbank.Laden().Sitzungen.Single(s => s.Nummer == ergebnis.Sitzung).Buchungen)
            {
                Console.WriteLine("{0} {1} {2} {3} {4} {5} {6}", b.Belegnummer, b.Betrag, b.KontoSoll, b.KontoHaben, b.Attribut, b.OPNummer, b.Buchungstext);
            }
            return 0;
        }
    }
}
