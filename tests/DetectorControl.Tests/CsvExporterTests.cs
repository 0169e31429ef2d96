/*
 * Checks that CsvExporter writes invariant-culture numbers even while the current culture is
 * German.
 */
using System.Globalization;
using System.IO;
using DetectorControl;
using Xunit;

namespace DetectorControl.Tests
{
    public class CsvExporterTests
    {
        [Fact]
        public void ExportWritesTheHeaderAndARowPerPointWithInvariantNumbers()
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 0.25 as "0,25", so a culture-dependent export would break the expected
            // rows.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var writer = new StringWriter();
                new CsvExporter([(0.0, 1.5), (0.25, 2.001)]).Export(writer);

                Assert.Equal(
                    new[] { "Time (min),Absorbance (mAU)", "0,1.5", "0.25,2.001" },
                    writer.ToString().Trim().Split("\r\n"));
            }
            finally
            {
                // The culture is restored even if an assertion fails, so later tests see the
                // original culture.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
