/*
 * Talks to the detector through a serial interface that delivers property replies. Replies tagged
 * "B2" become a stream of channel value arrays and replies tagged "B1" become the LED status.
 * Replies only follow queries: StartPolling queries B2 every quarter second while subscribed, and
 * the LED operations write B1 and then query it.
 */
using EnumerableExtensions;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;

namespace DetectorControl
{
    public enum LedStatus
    {
        Off,
        Calibrating,
        On
    }

    public class DetectorInterface : IDetectorInterface
    {
        private readonly SerialInterface _serialInterface;

        public DetectorInterface() : base()
        {
            _serialInterface = new SerialInterface("Decector");

            // Each reply other than "none" holds several readings: it is split, grouped in fives,
            // the first of each group dropped and the rest divided by 1000, so "2500" becomes 2.5.
            // Readings are then released one every 50 ms, and Switch drops what is left of a batch
            // when a new reply arrives.
            Channels = _serialInterface.
                SerialData.
                Where(data => data.Property == "B2").
                Select(data => (string)data.Data).
                Where(dataString => dataString != "none").
                Select(dataString => dataString.Split(new[] { '@', ',', ';' }).Paginate(5).Select(channels => channels.Skip(1).Select(int.Parse).Select(i => i / 1000.0).ToArray()).ToArray()).
                Select(channels =>
                    Observable.Interval(TimeSpan.FromMilliseconds(50)).
                    TakeWhile(index => index < channels.Length).
                    Select(index => channels[index])).
                Switch();

            // Replay(1) keeps the latest status, so a later Take(1) gets the current one at once
            // while another subscriber is connected.
            LedStatus = _serialInterface.
                SerialData.
                Where(data => data.Property == "B1").
                Select(data => (int)data.Data).
                Select(channelStatus =>
                {
                    // Code 2222 maps to Calibrating, 9999 to Off and any other value to On.
                    switch (channelStatus)
                    {
                        case 2222:
                            return DetectorControl.LedStatus.Calibrating;
                        case 9999:
                            return DetectorControl.LedStatus.Off;
                        default:
                            return DetectorControl.LedStatus.On;
                    }
                }).Replay(1).RefCount();
        }

        public IObservable<double[]> Channels { get; }

        public IObservable<LedStatus> LedStatus { get; }

        public IObservable<Unit> CalibrateLeds()
        {
            // After writing 0, B1 is queried every 150 ms on the task pool until a status after
            // the replayed one reads On; Skip(1) keeps the replayed value from ending it early.
            _serialInterface.WriteProperty("B1", 0);

            return Observable.Interval(TimeSpan.FromMilliseconds(150)).
                ObserveOn(RxApp.TaskpoolScheduler).
                TakeUntil(LedStatus.Skip(1).Where(status => status == DetectorControl.LedStatus.On).Select(_ => Unit.Default)).
                Select(_ =>
                {
                    _serialInterface.QueryProperty("B1");

                    return Unit.Default;
                });
        }

        public IObservable<Unit> ToggleLeds()
        {
            return LedStatus.
                Take(1).
                SelectMany(ledStatus =>
                {
                    // Off starts calibration, On writes 9, and Calibrating does nothing.
                    switch (ledStatus)
                    {
                        case DetectorControl.LedStatus.Off:
                            return CalibrateLeds();
                        case DetectorControl.LedStatus.On:
                            _serialInterface.WriteProperty("B1", 9);
                            // Writes get no reply, so the status is read back to show Off.
                            _serialInterface.QueryProperty("B1");
                            return Observable.Return(Unit.Default);
                        default:
                        case DetectorControl.LedStatus.Calibrating:
                            return Observable.Return(Unit.Default);
                    }
                });
        }

        /// <summary>
        /// Using ties the poller to the subscription: disposing it stops the queries, and Never
        /// keeps polling going until then.
        /// </summary>
        public IObservable<Unit> StartPolling() => Observable.
            Using(
                () => Observable.
                    Interval(TimeSpan.FromSeconds(0.25)).
                    Subscribe(_ => _serialInterface.QueryProperty("B2")),
                poller => Observable.Never<Unit>());
    }
}
