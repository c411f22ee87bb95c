/*
 * Stands in for the phone vibration and accelerometer APIs on the desktop. VibrateController hands
 * start and stop to GameVibration through one shared instance. Accelerometer stores handlers, but
 * nothing in the class invokes them, and reading any axis of a reading throws
 * BridgeApiUnavailableException.
 */
using System.Diagnostics;

#pragma warning disable IDE0130
namespace Microsoft.Devices
{
    public sealed class VibrateController
    {
        private static readonly VibrateController Instance = new();

        private VibrateController() { }

        public static VibrateController Default => Instance;

        public void Start(TimeSpan duration) => Port.Bridge.GameVibration.Start(duration);

        public void Stop() => Port.Bridge.GameVibration.Stop();
    }
}

namespace Microsoft.Devices.Sensors
{
    public sealed class Accelerometer
    {
        private EventHandler<AccelerometerReadingEventArgs>? readingChanged;
        private bool started;

        public event EventHandler<AccelerometerReadingEventArgs>? ReadingChanged
        {
            add => readingChanged += value;
            remove => readingChanged -= value;
        }

        public void Start()
        {
            // Repeated Start calls return here, so the warning is traced only once per instance.
            if (started) return;
            started = true;
            Trace.TraceWarning("Accelerometer.Start(): no desktop sensor is connected; no readings will be emitted.");
        }
    }

    public sealed class AccelerometerReadingEventArgs : EventArgs
    {
        public double X => Port.Bridge.Unavailable.Api<double>("AccelerometerReadingEventArgs.X");
        public double Y => Port.Bridge.Unavailable.Api<double>("AccelerometerReadingEventArgs.Y");
        public double Z => Port.Bridge.Unavailable.Api<double>("AccelerometerReadingEventArgs.Z");
    }
}
