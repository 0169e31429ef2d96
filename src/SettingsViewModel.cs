/*
 * Shows the detector's LED state as text and offers commands to calibrate and toggle the LEDs.
 * Both commands are disabled while a calibration runs. A window-size value is edited as a (text,
 * number) pair and saved to the detector settings on command. The services come from
 * ViewModelBase, and each activation starts an LED calibration.
 */
using System;
using System.Globalization;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DetectorControl
{
    public class SettingsViewModel : ViewModelBase
    {
        [ObservableAsProperty]
        public string LedStatus { get;}

        public double DefaultWindowSize {  get;}
        [Reactive]
        public (string, double) WindowSize {  get; set; }
        
        public ReactiveCommand<Unit, Unit> CalibrateCommand     { get; }
        public ReactiveCommand<Unit, Unit> ToggleCommand        { get; }
        public ReactiveCommand<Unit, double> SetWindowSizeCommand { get; }

        public SettingsViewModel()
        {
            DefaultWindowSize = DetectorSettings.WindowSize;
            // The size is kept as text plus number so the box can show exactly what was typed. It
            // starts as the stored setting in invariant form.
            WindowSize = (DefaultWindowSize.ToString(CultureInfo.InvariantCulture), DefaultWindowSize);
            this.DetectorInterface
                .LedStatus
                .Select(ledStatus =>
                {
                    // Any status other than the three named ones shows as empty text.
                    return ledStatus switch
                    {
                        DetectorControl.LedStatus.Off => "Off",
                        DetectorControl.LedStatus.On => "On",
                        DetectorControl.LedStatus.Calibrating => "Calibrating",
                        _ => ""
                    };
                })
                .ToPropertyEx(this, x => x.LedStatus, scheduler:RxApp.MainThreadScheduler);
           // Both commands can run only while the status is not Calibrating. The check is moved to
           // the main thread because it drives the buttons' enabled state.
           var canToggleOrCalibrate = this.DetectorInterface
                .LedStatus
                .ObserveOn(RxApp.MainThreadScheduler)
                .Select(status => status != DetectorControl.LedStatus.Calibrating);
            this.CalibrateCommand = ReactiveCommand.CreateFromObservable(
                () => this.DetectorInterface.CalibrateLeds(), canToggleOrCalibrate);
            this.ToggleCommand = ReactiveCommand.CreateFromObservable(
                () => this.DetectorInterface.ToggleLeds(), canToggleOrCalibrate);
            this.SetWindowSizeCommand = ReactiveCommand.Create<double>(() =>
            {
                // A zero size, including the zero from an empty box, is replaced by 1 before
                // saving, so this command never stores 0. Negative values pass through unchanged.
                if (WindowSize.Item2 == 0) WindowSize = ("1", 1.0);
                DetectorSettings.WindowSize = WindowSize.Item2;
                return WindowSize.Item2;
            });
            this.WhenActivated(disposer =>
            {
                // Each activation starts a calibration, and the subscription is disposed when the
                // view model deactivates.
                this.DetectorInterface.CalibrateLeds().Subscribe().DisposeWith(disposer);
            });
        }
    }
}
