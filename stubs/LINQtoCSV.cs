// Stand-in for LINQtoCSV (NuGet LinqToCsv, not served here): hands the parsing to CsvHelper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;

namespace LINQtoCSV
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CsvColumnAttribute : Attribute
    {
        public string Name { get; set; }
    }

    public class CsvFileDescription
    {
        public bool EnforceCsvColumnAttribute { get; set; }
        public char SeparatorChar { get; set; }
        public bool QuoteAllFields { get; set; }
        public bool FirstLineHasColumnNames { get; set; }
        public bool IgnoreUnknownColumns { get; set; }
        public Encoding TextEncoding { get; set; }
    }

    public class CsvContext
    {
        /// <summary>
        /// Unlike LINQtoCSV, this stub always reads a header line and skips unknown columns, never
        /// throwing when IgnoreUnknownColumns is false.
        /// </summary>
        public IEnumerable<T> Read<T>(string fileName, CsvFileDescription fileDescription) where T : class, new()
        {
            var config = new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = fileDescription.SeparatorChar.ToString() };
            using (var reader = new StreamReader(fileName, fileDescription.TextEncoding))
            using (var csv = new CsvReader(reader, config))
            {
                csv.Read();
                csv.ReadHeader();
                var spalten = typeof(T).GetProperties()
                    .Select(p => new { Property = p, Spalte = p.GetCustomAttribute<CsvColumnAttribute>() })
                    .Where(s => s.Spalte != null && csv.HeaderRecord.Contains(s.Spalte.Name))
                    .ToList();
                var zeilen = new List<T>();
                while (csv.Read())
                {
                    var zeile = new T();
                    foreach (var s in spalten)
                    {
                        string wert = csv.GetField(s.Spalte.Name);
                        // Sets raw strings; LINQtoCSV parses to the property type.
                        s.Property.SetValue(zeile, wert == "" ? null : wert);
                    }
                    zeilen.Add(zeile);
                }
                return zeilen;
            }
        }
    }
}
