using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Config.Net;
using Splat;
using Xunit;

// The tests share one detector stand-in, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DetectorControl.Tests
{
    /// <summary>
    /// Registers the services as App does, once for the test run, with the settings file in a new
    /// temporary folder. The detector is the stand-in that stubs/detector/with-detector.sh serves.
    /// </summary>
    internal static class Services
    {
        public static readonly string SettingsFile =
            Path.Combine(Directory.CreateTempSubdirectory().FullName, "detector_settings.json");

        public static readonly TimeSpan Bound = TimeSpan.FromSeconds(10);

        [ModuleInitializer]
        internal static void Register()
        {
            Locator.CurrentMutable.RegisterLazySingleton(() => new DetectorInterface(), typeof(IDetectorInterface));
            Locator.CurrentMutable.RegisterLazySingleton(
                () => new ConfigurationBuilder<IDetectorSettings>().UseJsonFile(SettingsFile).Build(),
                typeof(IDetectorSettings));
        }

        public static IDetectorInterface Detector => Locator.Current.GetService<IDetectorInterface>();

        /// <summary>The settings as the program reads them at its next start.</summary>
        public static IDetectorSettings StoredSettings() =>
            new ConfigurationBuilder<IDetectorSettings>().UseJsonFile(SettingsFile).Build();

        /// <summary>The first value that passes the condition, waited for within the bound.</summary>
        public static Task<T> First<T>(IObservable<T> source, Func<T, bool> condition) =>
            source.Where(condition).FirstAsync().Timeout(Bound).ToTask();
    }
}
