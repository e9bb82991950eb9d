// Stand-in for the Desk Buchungsimport host's plug-in contract, which can't be had here.
using System;

namespace Desk.Buchungsimport.IPlugIn
{
    public interface IDeskPlugIn
    {
        String Name { get; }
        String Version { get; }
        String ValidFileExtension { get; }
        System.Drawing.Image Icon { get; }
        Type SettingsType { get; }
        object Settings { get; set; }
        String TransactionIDFieldName { get; set; }
        ParseImportFileResult ParseImportFile(String Filename, DateTime Buchungsdatum, string config);
    }

    public class ParseImportFileResult
    {
        public ParseImportFileResult(int sitzung, Exception exception, string fehler)
        {
            Sitzung = sitzung;
            Exception = exception;
            Fehler = fehler;
        }

        public int Sitzung { get; }
        public Exception Exception { get; }
        public string Fehler { get; }
    }
}
