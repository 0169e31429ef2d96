/*
 * Writes a collection of (time, absorbance) pairs as CSV to a writer the caller supplies, using a
 * class map that orders and names the two columns.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using CsvHelper.Configuration;

namespace DetectorControl
{
    public class CsvExporter
    {
        private readonly IReadOnlyCollection<(double, double)> _points;

        public CsvExporter(IReadOnlyCollection<(double, double)> points)
        {
            _points = points;
        }

        public void Export(TextWriter writer)
        {
            // Invariant culture keeps the decimal separator a period whatever the machine's
            // locale.
            using var csv = new CsvWriter(writer, CultureInfo.InvariantCulture);
            csv.Context.RegisterClassMap<DataPointMap>();
            csv.WriteRecords(_points);
        }
        
        sealed class DataPointMap : ClassMap<(double, double)>
        {
            public DataPointMap()
            {
                // Index sets the column order and Name sets the header text, so Item1 fills the
                // first column and Item2 the second.
                Map(m => m.Item1).Index(0).Name("Time (min)");
                Map(m => m.Item2).Index(1).Name("Absorbance (mAU)");
            }
        }
    }
}
