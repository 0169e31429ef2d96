/*
 * Finds the device among the serial ports by its name reply, then exposes its incoming replies as
 * a shared stream of lines and as parsed SerialDatum values. Incoming characters are gathered
 * until a carriage return closes a message. Each message becomes a string and, in SerialData,
 * either a SerialDatum or a SerialException. Writes and queries are queued on one event-loop
 * thread, so commands go out one at a time in call order. Dispose stops that loop before closing
 * the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Reactive.Linq;
using System.Text;
using System.Reactive.Concurrency;
using System.Windows;

namespace DetectorControl
{
    public class SerialInterface : IDisposable
    {
        private readonly SerialPort _serialPort;

        public IObservable<string>      RawSerialData { get; }
        public IObservable<SerialDatum> SerialData    { get; }
        
        /// <summary>Write commands to a queue that get processed in a separate thread.</summary>
        private readonly EventLoopScheduler _writeLoop = new EventLoopScheduler();

        public SerialInterface(string name)
        {
            var serialPort = GetSerialPortByName(name);
            // If no port answers with the expected name, the user is told and the process exits,
            // so the rest of the constructor only runs with an open port.
            if (serialPort == null) SerialPortNotFound();
            _serialPort = serialPort;

            RawSerialData = Observable.FromEventPattern<SerialDataReceivedEventHandler, SerialDataReceivedEventArgs>(
                                          handler => _serialPort.DataReceived += handler,
                                          handler => _serialPort.DataReceived -= handler)
                                      .SelectMany(_ => _serialPort.ReadExisting().ToObservable())
                                      .Scan(new List<char>(), (list, letter) =>
                                       {
                                           // The same list is returned and grown until a carriage
                                           // return arrives. The carriage return is added to the
                                           // old list, and a fresh empty list is returned in its
                                           // place. An empty list in the second buffer slot
                                           // therefore marks that the first slot holds a finished
                                           // message, with its trailing "\r" still included.
                                           list.Add(letter);
                                           if (letter == '\r') list = new List<char>();
                                           return list;
                                       }) //  Message accumulator
                                      .Buffer(2, 1) // Buffer together the last two accumulations.
                                      .Where(bufferedList => bufferedList[1].Count == 0) // When the second item's list is empty, emit the first item's.
                                      .Select(bufferedList => new string(bufferedList[0].ToArray())) // Converts char lists into strings.
                                      .Publish().RefCount();
            // Parsing runs per subscriber. An error reply throws inside Select, which ends that
            // subscriber's stream with a SerialException.
            SerialData = RawSerialData.Select(ToSerialDatum); 
        }

        /// <summary>
        /// Connect to any serial port that echoes response commmand requested.
        /// </summary>
        /// <param name="name">Device name the port must report.</param>
        /// <returns>The SerialPort this method opens.</returns>
        private static SerialPort GetSerialPortByName(string name)
        {
            // Ports are probed in the order GetPortNames returns them. Each port is opened with
            // fixed settings and sent the identification query, and it is kept only if its single
            // reply line, stripped of the "\r" terminator, equals the expected text with the name
            // in quotes. Ports that fail to open, time out after 250 ms or answer otherwise are
            // disposed, and the next port is tried.
            SerialPort serialPort = null;
            foreach (var portName in SerialPort.GetPortNames())
                try
                {
                    serialPort          = new SerialPort(portName);
                    serialPort.BaudRate = 115200;
                    serialPort.Encoding = Encoding.ASCII;
                    serialPort.NewLine = "\r";
                    serialPort.ReadTimeout  = 250;
                    serialPort.WriteTimeout = 250;
                    serialPort.Open();
                    serialPort.WriteLine(">1 A0#");
                    if (serialPort.ReadLine() == "<1 A0#\"" + name + "\"") return serialPort;
                    serialPort.Dispose();
                }
                catch (System.IO.IOException) { serialPort?.Dispose(); }
                catch (UnauthorizedAccessException) { serialPort?.Dispose(); }
                catch (InvalidOperationException) { serialPort?.Dispose(); }
                catch (TimeoutException) { serialPort?.Dispose(); }
            return null;
        }

        private static void SerialPortNotFound()
        {
            MessageBox.Show("The device cannot be found. Please plug in the device and relaunch the application.",
                            "Device Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
            // The process ends here, so a caller never gets a return without a port.
            Environment.Exit(0);
        }

        public void WriteProperty(string name, int value)
        {
            this._writeLoop.Schedule(() => this._serialPort.WriteLine($">1 {name}={value}"));
        }

        /// <summary>
        /// Rounds double as away from zero. Send int to serial port.
        /// </summary>
        public void WriteProperty(string name, double value)
        {
            this._writeLoop.Schedule(
                () =>
                {
                    // Rounding runs on the write thread. For example, 2.5 goes out as 3 and -2.5
                    // as -3, where the default midpoint rule would give 2 and -2.
                    double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
                    this._serialPort.WriteLine($">1 {name}={rounded}");
                }
            );
        }

        public void WriteProperty(string name, string value)
        {
            this._writeLoop.Schedule(
                () => this._serialPort.WriteLine(">1 " + name + "/" + "\"" + value + "\""));
        }

        public void QueryProperty(string name)
        {
            this._writeLoop.Schedule(() => this._serialPort.WriteLine(">1 " + name + "?"));
        }

        private static SerialDatum ToSerialDatum(string dataString)
        {
            // Error replies are recognised by '!', text replies by '"', and everything else is
            // read as an int after '='. For example, "<1 XY=42\r" yields Property "XY" and Data
            // 42, because int.Parse accepts the trailing carriage return as white space.
            int errorIndex = dataString.IndexOf('!');
            if (errorIndex != -1)
                throw new SerialException(dataString.Substring(errorIndex - 2, 2),
                                          dataString.Substring(errorIndex + 1, dataString.Length - (errorIndex + 1)));
            int responseIndex = dataString.IndexOf('"');
            if (responseIndex != -1)
                return new SerialDatum
                {
                    Property = dataString.Substring(responseIndex - 3, 2),
                    Data = dataString.Substring(responseIndex + 1, dataString.Length - (responseIndex + 3))
                };
            int dataIndex = dataString.IndexOf('=');
            return new SerialDatum
            {
                Property = dataString.Substring(dataIndex - 2, 2),
                Data = int.Parse(dataString.Substring(dataIndex + 1, dataString.Length - (dataIndex + 1)))
            };
        }

        public void Dispose()
        {
            // The write loop ends first, so writes still queued are dropped instead of reaching the
            // disposed port.
            this._writeLoop?.Dispose();
            this._serialPort?.Dispose();
        }
    }
}
