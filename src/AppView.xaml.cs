/*
 * A WPF window that plots four detector channels over time with OxyPlot and connects checkboxes,
 * zoom, screenshots, export and a Start/Clear button to its view model. The constructor builds the
 * view model first, because the activation block reads its commands and Points collection. On
 * activation it builds the plot model, one ChartChannel per channel drawing from the view model's
 * Points, and the event subscriptions. Most of these are disposed when the window deactivates. The
 * view model's WindowMin and WindowMax later move the visible range of the time axis.
 */
namespace DetectorControl;

using DynamicData;
using DynamicData.Binding;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Wpf;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

/// <summary>View for rendering channel response over time.</summary>
public partial class AppView : ReactiveWindow<AppViewModel>
{
    /// <summary>Initializes a new instance of the <see cref="AppView" /> class.</summary>
    public AppView()
    {
        this.InitializeComponent();

        // Returns true only when the user presses OK; Cancel or closing the box gives false.
        var clearCommand = ReactiveCommand.Create(() =>
        {
            MessageBoxResult result = MessageBox.Show(
            "Clearing the viewing window will delete all existing data.",
            "Warning",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);

            return result switch
            {
                MessageBoxResult.OK => true,
                _ => false,
            };
        });

        // The view model receives clear events only after the user confirms, so cancelled clears
        // never reach it. The name list's order is what channelIds minus one indexes into.
        this.ViewModel = new(
            clearCommand
                .Where(doClear => doClear)
                .Select(_ => Unit.Default)
                .AsObservable(),
            this.Settings.ViewModel.SetWindowSizeCommand.AsObservable(),
            ["Green", "UV", "Blue", "Red"]);

        // The command's body is empty; the actual reset runs in a subscription made on activation,
        // so the button and a double-click share that one path.
        var resetZoomCommand = ReactiveCommand.Create(() => { });
        this.ResetZoomButton.Command = resetZoomCommand;

        this.WhenActivated(disposer =>
        {
            // Using StartCommand.IsExecuting as the can-execute stream enables the screenshot
            // button only while the start command is running.
            var screenshotCommand = ReactiveCommand.Create(
            () =>
            {
                var sfd = new Microsoft.Win32.SaveFileDialog()
                {
                    Filter = "PNG File|*.png",
                    Title = "Save Screenshot",
                };

                // The dialog result is ignored; if the user cancels, FileName stays empty, and
                // that empty value is filtered out before export.
                _ = sfd.ShowDialog();

                return sfd.FileName;
            },
            this.ViewModel.StartCommand.IsExecuting);

            this.ScreenshotButton.Command = screenshotCommand;

            var checkboxes = new CheckBox[] { this.RedCheckBox, this.GreenCheckBox, this.BlueCheckBox, this.UVCheckBox, };
            // The ids line up with the checkboxes and colours by position. Subtracting one gives
            // the index into the name list passed to the view model above. For example, Red is id
            // 4, which is index 3, which is "Red" in that list.
            var channelIds = new[] { 4, 1, 3, 2 };
            // Colours pair with the checkboxes by position, so UV is drawn in purple.
            var colors = new[]
            {
                OxyColor.FromRgb(0xFF, 0, 0),
                OxyColor.FromRgb(0, 0xFF, 0),
                OxyColor.FromRgb(0, 0, 0xFF),
                OxyColor.FromRgb(128, 0, 128),
            };

            var plotModel = new PlotModel();

            // Add axes
            var xAxis = new LinearAxis()
            {
                Title = "Time (min)",
                Position = AxisPosition.Bottom,
                AbsoluteMinimum = 0,
                Minimum = 0,
                Maximum = this.Settings.ViewModel.DefaultWindowSize,
                AxisTitleDistance = 10,
            };
            // AbsoluteMinimum of 0 stops panning or zooming into negative time, and the first
            // window spans from 0 to the settings' default size.
            plotModel.Axes.Add(xAxis);

            var yAxis = new LinearAxis()
            {
                Title = "Absorbance (mAU)",
                Position = AxisPosition.Left,
                AxisTitleDistance = 15,
            };
            plotModel.Axes.Add(yAxis);

            for (var i = 0; i < 4; i++)
            {
                // A copy of i per iteration, because the lambdas below run later and would
                // otherwise all see the loop's final value of 4.
                var id = i;

                var channel = new ChartChannel(
                plotModel,
                this.ViewModel.Points!,
                channelIds[id] - 1,
                colors[id]).DisposeWith(disposer);

                // Make each checkbox toggle visibility
                Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                    handler =>
                    {
                        checkboxes[id].Checked += handler;
                        checkboxes[id].Unchecked += handler;
                    },
                    handler =>
                    {
                        checkboxes[id].Checked -= handler;
                        checkboxes[id].Unchecked -= handler;
                    })
                    .Scan(checkboxes[id].IsChecked ?? false, (prev, _) => !prev)
                    .SelectMany(visibility =>
                    {
                        // Visibility comes from a Scan seeded with the checkbox state at
                        // subscription time, and each Checked or Unchecked event flips it. The
                        // view model's saved state is only assigned after this subscription. If
                        // that value differs from the current one, an event fires and shows or
                        // hides the channel. If it is the same, WPF raises no event and nothing
                        // runs here.
                        if (visibility)
                        {
                            channel.Show();
                        }
                        else
                        {
                            channel.Hide();
                        }

                        // Passing true makes OxyPlot recompute the series data, not only repaint.
                        plotModel.InvalidatePlot(true);

                        // SelectMany subscribes to the returned observable, which makes the toggle
                        // command actually execute with the same zero-based channel index.
                        return this.ViewModel.ToggleChannelCommand.Execute(channelIds[id] - 1);
                    })
                    .Subscribe()
                    .DisposeWith(disposer);

                // Set default checkbox values from VM
                checkboxes[id].IsChecked = this.ViewModel.WasPreviouslyChecked(channelIds[id] - 1);
            }

            // Handle reset zoom action
            resetZoomCommand.Subscribe(_ =>
            {
                // Passing false redraws without reprocessing the series data, since only the axis
                // ranges changed.
                plotModel.ResetAllAxes();
                plotModel.InvalidatePlot(false);
            });

            // Screenshot action
            screenshotCommand
                .Where(fileName => fileName != string.Empty)
                .Subscribe(fileName =>
                {
                    // Custom height/width values scale up the exported image.
                    // Set arbitrary PPI that does not influence the exported image size.
                    PngExporter.Export(plotModel, fileName, (int)(this.Chart.ActualWidth * 2.08), (int)(this.Chart.ActualHeight * 2.08), 200);
                });

            // The model is attached after its axes and channels are added.
            this.Chart.Model = plotModel;

            // Redraw chart when new data received
            this.ViewModel.Points!.Connect()
                .Subscribe(_ =>
                {
                    // Every change set from the Points list triggers a full data refresh of the
                    // plot.
                    plotModel.InvalidatePlot(true);
                });

            // Modify mouse bindings to use right-click to pan, left-click to zoom, and double-click to reset zoom
            this.Chart.ActualController.UnbindMouseDown(OxyMouseButton.Right);
            // The default right-button binding is removed first so that pan becomes the only
            // right-click action.
            this.Chart.ActualController.BindMouseDown(OxyMouseButton.Right, PlotCommands.PanAt);
            this.Chart.ActualController.BindMouseDown(OxyMouseButton.Left, PlotCommands.ZoomRectangle);
            // Routing double-clicks through resetZoomCommand reuses the reset subscription above.
            Observable.FromEventPattern<MouseButtonEventHandler, MouseButtonEventArgs>(
                handler => this.Chart.MouseDoubleClick += handler,
                handler => this.Chart.MouseDoubleClick -= handler)
                .SelectMany(_ => resetZoomCommand.Execute())
                .Subscribe()
                .DisposeWith(disposer);

            // Bind commands to buttons
             this.BindCommand(this.ViewModel, vm => vm.ExportCommand, v => v.ExportButton).DisposeWith(disposer);
             this.BindCommand(this.ViewModel, vm => vm.ExportAllCommand, v => v.ExportAllButton).DisposeWith(disposer);

            // Bind min/max values for window on X axis
            this.ViewModel.WhenAnyValue(model => model.WindowMin)
                .Skip(1)
                .Subscribe(value => xAxis.Minimum = value)
                .DisposeWith(disposer);
            // WhenAnyValue emits the current value on subscribe. Skip(1) drops it for both bounds,
            // so the axis keeps its initial 0 to default-size window until the view model changes
            // a bound.
            this.ViewModel.WhenAnyValue(model => model.WindowMax)
                .Skip(1)
                .Subscribe(value => xAxis.Maximum = value)
                .DisposeWith(disposer);

            // Handle Start/Clear toggle button
            Observable.FromEventPattern<RoutedEventHandler, RoutedEventArgs>(
                handler => this.StartClearButton.Click += handler,
                handler => this.StartClearButton.Click -= handler)
                .Select((_, count) => count)
                .Subscribe(count =>
                {
                    // The click index is 0 only for the first click, which starts the run and
                    // relabels the button. Every later click opens the clear confirmation.
                    if (count == 0)
                    {
                        // Execute returns a cold observable, so the command only runs once it is
                        // subscribed.
                        this.ViewModel.StartCommand.Execute().Subscribe().DisposeWith(disposer);

                        this.StartClearButton.Content = "Clear";
                    }
                    else
                    {
                        clearCommand.Execute().Subscribe().DisposeWith(disposer);
                    }
                });
        });
    }
}
