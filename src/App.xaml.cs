/*
 * Registers services with the Splat locator as the application is built: views for view models
 * found in the calling assembly, plus a detector interface and a JSON-backed settings object as
 * lazy singletons, each created on first request and then shared.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows;
using Config.Net;
using ReactiveUI;
using Splat;

namespace DetectorControl
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App() : base()
        {
            Splat.Locator.CurrentMutable.RegisterViewsForViewModels(Assembly.GetCallingAssembly());
            Splat.Locator.CurrentMutable.RegisterLazySingleton(() => new DetectorInterface(), typeof(IDetectorInterface));
            Splat.Locator.CurrentMutable.RegisterLazySingleton(
                () =>
                {
                    var dataDir = Path.Combine(
                          Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          @".\BRAMEREL");
                    // The folder is created first so the settings file has a directory to live in.
                    if (!Directory.Exists(dataDir))
                        Directory.CreateDirectory(dataDir);
                    return new ConfigurationBuilder<IDetectorSettings>()
                        .UseJsonFile(Path.Combine(dataDir, @".\detector_settings.json"))
                        .Build();
                },
                typeof(IDetectorSettings));

        }
    }
}
