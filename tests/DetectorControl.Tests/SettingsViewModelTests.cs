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
        /// started from.
        /// </summary>
        private async Task<IDisposable> ActivateAsync()
        {
            var calibrated = Services.First(Services.Detector.LedStatus.Skip(1), status => status == LedStatus.On);
            var activation = viewModel.Activator.Activate();
            await calibrated;
            await Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "On");
            return activation;
        }

        /// <summary>
        /// Toggles the LEDs from On to Off and waits until the commands are enabled. The tests end
        /// with it too, so that no reply to a finished calibration's last query is still on its way
        /// when the next test calibrates.
        /// </summary>
        private async Task ToggleOffAsync()
        {
            await viewModel.ToggleCommand.Execute().Timeout(Services.Bound);
            await Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "Off");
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
                    await viewModel.CalibrateCommand.Execute().Timeout(Services.Bound);
                    await Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "On");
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
                    await viewModel.ToggleCommand.Execute().Timeout(Services.Bound);
                    await Services.First(viewModel.WhenAnyValue(x => x.LedStatus), status => status == "On");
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
