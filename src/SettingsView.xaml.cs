/*
 * Code-behind for the settings control. It creates its own SettingsViewModel and, while the view
 * is active, binds the LED status text, three command buttons and the window-size text box. Every
 * binding is registered with the activation disposable, so all of them end when the view is
 * deactivated.
 */
using System.Globalization;
using System.Reactive.Disposables;
using System.Windows;
using ReactiveUI;
namespace DetectorControl
{
    /// <summary>
    /// Settings view that can change the status of the LEDs in the device.
    /// </summary>
    public partial class SettingsView : ReactiveUserControl<SettingsViewModel>
    {
        public SettingsView()
        {
            InitializeComponent();
            ViewModel = new SettingsViewModel();
            this.WhenActivated(disposableRegistration =>
            {
                this.OneWayBind(ViewModel,
                                model => model.LedStatus,
                                view => view.StatusTextBlock.Text)
                    .DisposeWith(disposableRegistration);
                this.BindCommand(ViewModel, model => model.CalibrateCommand, view => view.CalibrateButton)
                    .DisposeWith(disposableRegistration);
                this.BindCommand(ViewModel, model => model.ToggleCommand, view => view.ToggleButton)
                    .DisposeWith(disposableRegistration);
                this.BindCommand(ViewModel, model => model.SetWindowSizeCommand, view => view.SetWindowSizeButton)
                    .DisposeWith(disposableRegistration);
                // The window-size box allows an empty value, so clearing it produces ("", 0),
                // which SetWindowSizeCommand later turns into 1. NumberStyles.Number accepts
                // signs, a decimal point, thousands separators and surrounding white space.
                NumericValidator.BindTextBoxNumeric(
                                    WindowSizeTextBox,
                                    ViewModel.WhenAnyValue(x => x.WindowSize),
                                    windowSize => ViewModel.WindowSize = windowSize,
                                    NumberStyles.Number)
                                .DisposeWith(disposableRegistration);
            });
        }
    }
}
