/*
 * Plots one column of a shared, growing list of (time, values) samples as a line on an OxyPlot
 * model. The constructor adds an empty series to the model right away. Show subscribes to the list
 * and binds a projected collection of DataPoints as the series' items. Hide detaches those items
 * and ends the subscription, and Dispose removes the series from the model.
 */
using System;
using System.Linq;
using DynamicData;
using OxyPlot;
using OxyPlot.Series;

namespace DetectorControl
{
    public class ChartChannel : IDisposable
    {
        private IDisposable _dataSubscription;
        private readonly IObservableList<(double time, double[] points)> _allPoints;
        private readonly LineSeries _series;
        private readonly PlotModel _model;
        private readonly int _index = 0;

        public ChartChannel(
            PlotModel model,
            IObservableList<(double time, double[] points)> allPoints,
            int index,
            OxyColor color)
        {
            _allPoints = allPoints;
            _index = index;
            _model = model;
            _series = new LineSeries
            {
                Color = color
            };
            _model.Series.Add(_series);
        }

        public void Show()
        {
            // Each sample becomes a DataPoint of its time and the value at _index, so every
            // sample's array must be longer than _index. Bind keeps dataList in step with the
            // source list only while the subscription lives.
            _dataSubscription = _allPoints.Connect().Transform(points => new DataPoint(points.time, points.points[_index])).Bind(out var dataList)
                .Subscribe();
            _series.ItemsSource = dataList;
        }

        public void Hide()
        {
            // The items are cleared before the subscription ends, so the plot goes blank instead
            // of keeping a frozen copy of the data.
            _series.ItemsSource = Enumerable.Empty<DataPoint>();
            _dataSubscription?.Dispose();
            _dataSubscription = null;
        }

        public void Dispose()
        {
            _model.Series.Remove(_series);
            _dataSubscription?.Dispose(); 
        }
    }
}
