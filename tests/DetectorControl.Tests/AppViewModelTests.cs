/*
 * Tests AppViewModel by driving its clear and window-size inputs through the two subjects and
 * reading its points and window back. Readings come from the detector service that Services
 * registers for the whole run. Each acquisition test first calibrates the LEDs, then starts the
 * command and ends acquisition by disposing the subscription. Every wait goes through
 * Services.First, so a stalled detector fails the test after Services.Bound instead of hanging it.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ReactiveUI;
using Xunit;

namespace DetectorControl.Tests
{
    public class AppViewModelTests
    {
        private readonly Subject<Unit> clear = new();
        private readonly Subject<double> windowSize = new();
        private readonly AppViewModel viewModel;

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh view model and
        /// fresh subjects, with four channel names.
        /// </summary>
        public AppViewModelTests() => viewModel = new AppViewModel(clear, windowSize, ["Green", "UV", "Blue", "Red"]);

        /// <summary>Calibrates the LEDs, as the settings view does, then starts acquisition.</summary>
        private async Task<IDisposable> StartAsync()
        {
            // Acquisition is started only after calibration has finished, and the Timeout bounds
            // that wait by Services.Bound.
            await Services.Detector.CalibrateLeds().Timeout(Services.Bound);
            return viewModel.StartCommand.Execute().Subscribe();
        }

        [Fact]
        public async Task AcquisitionAppendsScaledReadingsInChannelOrderStampedFromZero()
        {
            using (await StartAsync())
                await Services.First(viewModel.Points.CountChanged, count => count >= 8);

            var points = viewModel.Points.Items.ToList();
            // Stamps start at 0, never decrease, and have grown by the last reading.
            Assert.Equal(0, points[0].Item1);
            Assert.All(points.Zip(points.Skip(1)), pair => Assert.True(pair.Second.Item1 >= pair.First.Item1));
            Assert.True(points[^1].Item1 > 0);
            // The stand-in's channel k reads (k + 1) * 1000 + the frame index.
            Assert.All(points, point =>
            {
                // Frame 7, for example, gives channel 1 the raw reading 1007, scaled to 1.007.
                // Rounding 1007 and subtracting 1000 recovers 7, so the expected row is 1.007,
                // 2.007, 3.007, 4.007.
                var index = (int)Math.Round(point.Item2[0] * 1000) - 1000;
                Assert.Equal(Enumerable.Range(1, 4).Select(k => (k * 1000 + index) / 1000.0), point.Item2);
            });
        }

        [Fact]
        public async Task ClearEmptiesTheReadingsAndRestartsTheTime()
        {
            using (await StartAsync())
            {
                await Services.First(viewModel.Points.CountChanged, count => count >= 8);
                var elapsed = viewModel.Points.Items.Last().Item1;
                // The wait for a count of 0 is set up before the clear, so an emptying that
                // happens at once is not missed.
                var emptied = Services.First(viewModel.Points.CountChanged, count => count == 0);

                clear.OnNext(Unit.Default);

                await emptied;
                // Readings still in flight may keep the time from before the clear; those made
                // after it are stamped from 0 again.
                await Services.First(
                    viewModel.Points.CountChanged,
                    _ => viewModel.Points.Items.Any(point => point.Item1 < elapsed));
            }
        }

        [Fact]
        public async Task TheTimeWindowFollowsTheElapsedTime()
        {
            // Before acquisition the window runs from 0 to the stored size.
            Assert.Equal((0, Services.StoredSettings().WindowSize), (viewModel.WindowMin, viewModel.WindowMax));

            const double size = 0.002;
            using (await StartAsync())
            {
                // With an elapsed time of 0.01, for example, the window is [0.008, 0.01001], and
                // its width is 1.005 × 0.002 = 0.00201.
                windowSize.OnNext(size);

                // Once the elapsed time passes the size: [elapsed - size, elapsed + 0.005 * size].
                await Services.First(
                    viewModel.WhenAnyValue(x => x.WindowMin, x => x.WindowMax),
                    window => window.Item1 > 0 && Math.Abs(window.Item2 - window.Item1 - 1.005 * size) < 1e-12);
            }
        }

        [Fact]
        public async Task AToggledChannelIsStoredAndReadBack()
        {
            // Index 2 is the third channel, so Channel3Selected is the setting that must change.
            await viewModel.ToggleChannelCommand.Execute(2);

            Assert.True(Services.StoredSettings().Channel3Selected);
            Assert.True(viewModel.WasPreviouslyChecked(2));
        }
    }
}
