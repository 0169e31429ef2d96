using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Xunit;

namespace DetectorControl.Tests
{
    public class SettingsViewModelTests
    {
        private readonly SettingsViewModel viewModel = new();

        /// <summary>
        /// Activates the view model as the settings view does, which calibrates the LEDs, and waits
        /// until that calibration ends as CalibrateLeds does: at the first On after the status it
        /// started from. Each wait is set up before the step it waits for: the view model's status
        /// may change on the serial thread between WhenAnyValue reading it and listening to it.
        /// </summary>
        private async Task<IDisposable> ActivateAsync()
        {
            var calibrated = Services.First(Services.Detector.LedStatus.Skip(1), status => status == LedStatus.On);
            var shownOn = Services.First(
                viewModel.WhenAnyValue(x => x.LedStatus).SkipWhile(status => status != "Calibrating"),
                status => status == "On");
            var activation = viewModel.Activator.Activate();
            await calibrated;
            await shownOn;
            return activation;
        }

        /// <summary>
        /// Toggles the LEDs from On to Off and waits until the commands are enabled. The tests end
        /// with it too, so that no reply to a finished calibration's last query is still on its way
        /// when the next test calibrates.
        /// </summary>
        private async Task ToggleOffAsync()
        {
            var shownOff = Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "Off");
            await viewModel.ToggleCommand.Execute().Timeout(Services.Bound);
            await shownOff;
            await Services.First(viewModel.ToggleCommand.CanExecute, enabled => enabled);
        }

        [Fact]
        public async Task TheFoundDetectorCalibratesWithTheCommandsDisabledMeanwhile()
        {
            using (await ActivateAsync())
            {
                await ToggleOffAsync();
                var statuses = new List<string>();
                var toggleEnabled = new List<bool>();
                using (viewModel.WhenAnyValue(x => x.LedStatus).Subscribe(statuses.Add))
                using (viewModel.ToggleCommand.CanExecute.Subscribe(toggleEnabled.Add))
                {
                    var shownOn = Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "On");
                    await viewModel.CalibrateCommand.Execute().Timeout(Services.Bound);
                    await shownOn;
                    await Services.First(viewModel.ToggleCommand.CanExecute, enabled => enabled);
                }

                Assert.Equal(new[] { "Off", "Calibrating", "On" }, statuses);
                Assert.Equal(new[] { true, false, true }, toggleEnabled);
                await ToggleOffAsync();
            }
        }

        [Fact]
        public async Task TogglingTurnsTheLedsOffThenCalibratesThemOn()
        {
            using (await ActivateAsync())
            {
                await ToggleOffAsync();
                var statuses = new List<string>();
                using (viewModel.WhenAnyValue(x => x.LedStatus).Subscribe(statuses.Add))
                {
                    var shownOn = Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "On");
                    await viewModel.ToggleCommand.Execute().Timeout(Services.Bound);
                    await shownOn;
                }

                Assert.Equal(new[] { "Off", "Calibrating", "On" }, statuses);
                await ToggleOffAsync();
            }
        }

        [Fact]
        public async Task SetStoresAZeroWindowSizeAsOneAndShowsIt()
        {
            var shown = new List<(string, double)>();
            using (viewModel.WhenAnyValue(x => x.WindowSize).Subscribe(shown.Add))
            {
                viewModel.WindowSize = ("0", 0);

                Assert.Equal(1, await viewModel.SetWindowSizeCommand.Execute());
            }

            Assert.Equal(("1", 1.0), shown[^1]);
            Assert.Equal(1, Services.StoredSettings().WindowSize);
            Assert.Equal(1, new SettingsViewModel().DefaultWindowSize);
        }
    }
}
