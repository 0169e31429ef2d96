// Stand-in for the OxyPlot.Wpf package (not served here): only what the program calls.
// PlotView is a renderer, so it is a plain control that holds the model and its controller and
// draws nothing. PngExporter hands on to OxyPlot.SkiaSharp, so a screenshot is a real PNG.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        public PlotModel Model { get; set; }

        public IPlotController ActualController { get; } = new PlotController();
    }

    public static class PngExporter
    {
        public static void Export(IPlotModel model, string fileName, int width, int height, double resolution) =>
            OxyPlot.SkiaSharp.PngExporter.Export(model, fileName, width, height, (float)resolution);
    }
}
