/*
 * Contract for the detector: channel readings, LED status, and operations to calibrate, toggle
 * LEDs and poll.
 */
using System;
using System.Reactive;

namespace DetectorControl
{
    public interface IDetectorInterface
    {
        IObservable<double[]> Channels { get; }
        IObservable<LedStatus> LedStatus { get; }

        IObservable<Unit> CalibrateLeds();
        IObservable<Unit> ToggleLeds();
        IObservable<Unit> StartPolling();
    }
}
