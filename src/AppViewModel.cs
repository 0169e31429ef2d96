/*
 * Turns the detector's channel readings into a time-stamped point list, a moving display window
 * and commands to start polling, select channels and export them as a zip of CSV files. Elapsed
 * time in minutes is built from the gaps between readings and restarts on each clear event. One
 * shared subscription feeds both the point list and the window bounds. The export commands can run
 * only while StartCommand is executing, that is while polling runs, and each export reads a
 * snapshot of Points taken at that moment.
 */
using DynamicData;
using EnumerableExtensions;
using Microsoft.Win32;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using DataPoint = System.ValueTuple<double, double[]>;
using WindowSize = System.ValueTuple<double, double>;

namespace DetectorControl
{
    public class AppViewModel : ViewModelBase
    {
        /// <summary>
        /// Export uses these as CSV file names, indexed by channel 0 to 3.
        /// </summary>
        private readonly IReadOnlyList<string> _channelNames;

        public AppViewModel(
            IObservable<Unit> clearEvent,
            IObservable<double> windowSizeEvent,
            IReadOnlyList<string> channelNames) : base()
        {
            _channelNames = channelNames;


            // Shared by the toggle command and ExportCommand; it starts all false whatever the
            // stored settings say.
            var selectedChannels = new bool[4];

            ToggleChannelCommand = ReactiveCommand.Create<int>(i =>
            {
                selectedChannels[i] = !selectedChannels[i];
                // The 0-based index picks the setting by name, so i = 2 writes Channel3Selected;
                // an index outside 0 to 3 throws at the array access first.
                typeof(IDetectorSettings).
                    GetProperty($"Channel{i + 1}Selected", typeof(bool)).
                    GetSetMethod().
                    Invoke(DetectorSettings, new object[] { selectedChannels[i] });
            });

            // The command stays executing for as long as the returned observable has not
            // completed.
            StartCommand = ReactiveCommand.CreateFromObservable(() => DetectorInterface.StartPolling());
            // Seeded with the stored size so a window exists before any resize event arrives.
            windowSizeEvent = windowSizeEvent.StartWith(DetectorSettings.WindowSize);
            // The first reading gives 0 and each later one adds the gap since the previous, so
            // readings at 0, 0.5 and 1.5 minutes give 0, 0.5 and 1.5. After a clear, Repeat
            // resubscribes with the count back at 0, and Publish with RefCount lets both consumers
            // share one subscription to Channels.
            var timeIntervals = DetectorInterface.
				Channels.
				TimeInterval().
				Scan(
					(count: 0, elapsed: 0.0),
					(state, timeInterval) =>
						(
							state.count + 1,
							state.count == 0 ? 0 : state.elapsed + timeInterval.Interval.TotalMinutes
						)).
				Select(state => state.elapsed).
				TakeUntil(clearEvent).
				Repeat().
				Publish().
				RefCount();

            #region Points
            // A clear event injects a sentinel with time -1, which empties the list. Each real
            // reading is appended to it.
            Points = ObservableChangeSet.
                Create<DataPoint>(list =>
                    clearEvent.
                    Select(_ => (-1.0, new double[5])).
                    Merge(
                        DetectorInterface.Channels.
                        WithLatestFrom(
                            timeIntervals.StartWith(0),
                            (channel, time) =>
                            (channel, time)).
                        Select(data => (data.time, data.channel))).
                    Subscribe(data =>
                    {
                        // Real times are never below 0, so anything under -0.5 can only be the
                        // sentinel. The time stream is seeded with 0 because WithLatestFrom drops
                        // readings until its second source has a value.
                        if (data.Item1 < -0.5)
                            list.Clear();
                        else
                            list.Add(data);
                    })).
                AsObservableList();
            #endregion

            #region WindowMin/Max
            // Before Start runs, the window is simply [0, size]. After that it follows the elapsed
            // time, for example with size 20 and elapsed 30 it is [10, 30.1]. The end point is
            // padded by half a percent of the size. Replay(1) hands the latest window to both
            // properties, also to the one that subscribes after the first window is sent.
            var windowSizes = windowSizeEvent.
                TakeUntil(StartCommand).
                Select(size => (0.0, size)).
                Merge(
                    windowSizeEvent.
                    CombineLatest(timeIntervals).
                    Select(sizes => sizes.Item1 > sizes.Item2 ? (0.0, sizes.Item1) : (sizes.Item2 - sizes.Item1, sizes.Item2 + 0.005 * sizes.Item1))).
                DistinctUntilChanged().
                Replay(1).
                RefCount();

            // When the elapsed time is below the size, say size 20 and elapsed 12, the window
            // stays [0, 20]; DistinctUntilChanged keeps unchanged windows from reaching the
            // properties again.
            windowSizes.
                Select(sizes => sizes.Item1).
                ToPropertyEx(this, x => x.WindowMin);
            windowSizes.
                Select(sizes => sizes.Item2).
                ToPropertyEx(this, x => x.WindowMax);
            #endregion

            #region Export
            // Both commands are enabled only while StartCommand is executing. ExportCommand reads
            // the live array, so later toggles count.
            ExportCommand = ReactiveCommand.CreateFromTask(() => Export(selectedChannels), StartCommand.IsExecuting);
            ExportAllCommand = ReactiveCommand.CreateFromTask(() => Export(new[] { true, true, true, true }), StartCommand.IsExecuting);
            #endregion
        }
        #region commands
        public ReactiveCommand<Unit, Unit> StartCommand { get; }
        public ReactiveCommand<Unit, Unit> ExportCommand { get; }
        public ReactiveCommand<Unit, Unit> ExportAllCommand { get; }

        /// <summary>
        /// Takes the 0-based channel index.
        /// </summary>
        public ReactiveCommand<int, Unit> ToggleChannelCommand { get; }

        /// <summary>
        /// Writes one CSV per selected channel into a fresh temporary directory, in parallel, then
        /// zips that directory to the chosen file. At least four flags are needed.
        /// </summary>
        private async Task Export(IReadOnlyList<bool> channelsToExport)
        {
            var saveFileDialog = new SaveFileDialog { Filter = "Zip File|*.zip", Title = "Export" };
            // The dialog result is ignored; a cancelled dialog leaves the name empty.
            saveFileDialog.ShowDialog();

            // If the file name is an empty string, nothing is exported.
            if (saveFileDialog.FileName == "")
                return;

            // The process id plus a random name keeps two exports from sharing a directory.
            var tempDirectory = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().Id.ToString() + Path.GetRandomFileName());

            Directory.CreateDirectory(tempDirectory);

            var tasks = new List<Task>();
            for (int j = 0; j < 4; j++)
            {
                if (channelsToExport[j])
                {
                    // A for loop shares its variable across closures, so each task needs its own
                    // copy.
                    var channel = j;
                    tasks.Add(Task.Run(async () =>
                    {
                        // CreateNew throws if the file exists, so two channels with the same name
                        // make the second task fail.
                        using (var fileStream = new FileStream(Path.Combine(tempDirectory, @".\" + _channelNames[channel] + ".csv"), FileMode.CreateNew))
                        using (var streamWriter = new StreamWriter(fileStream, System.Text.Encoding.UTF8))
                        {
                            // Connect first emits the list's current contents, and FirstAsync
                            // keeps only that, giving (time, value) pairs for this channel; a
                            // point (1.5, [a, b, c, d]) with channel 2 becomes (1.5, c).
                            var channelPoints = await Points.
                                Connect().
                                Transform(points => (points.Item1, points.Item2[channel])).
                                ToCollection().
                                FirstAsync().
                                ToTask();

                            new CsvExporter(channelPoints).
                                Export(streamWriter);
                        }

                    }));
                }
            }

            // If any task throws, the exception surfaces here and no zip is written.
            await Task.WhenAll(tasks);

            // CreateFromDirectory throws if the target zip already exists, so the file that the
            // dialog agreed to replace is deleted first.
            File.Delete(saveFileDialog.FileName);
            // The CSV files sit at the root of the zip.
            ZipFile.CreateFromDirectory(tempDirectory, saveFileDialog.FileName);

            Directory.Delete(tempDirectory, true);

        }

        #endregion

        #region data
        /// <summary>
        /// Each point pairs elapsed minutes with the channel values of one reading.
        /// </summary>
        public IObservableList<DataPoint> Points { get; }

        [ObservableAsProperty]
        public double WindowMin { get; }
        [ObservableAsProperty]
        public double WindowMax { get; }
        #endregion

        #region methods
        /// <summary>
        /// Reads the stored selection for a 0-based index, so index 0 reads Channel1Selected.
        /// </summary>
        public bool WasPreviouslyChecked(int index) =>
            (bool)typeof(IDetectorSettings).
                GetProperty($"Channel{index + 1}Selected", typeof(bool)).
                GetGetMethod().
                Invoke(DetectorSettings, null);
        #endregion

    }
}
