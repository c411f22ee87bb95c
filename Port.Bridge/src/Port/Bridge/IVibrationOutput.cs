namespace Port.Bridge;

/// <summary>
/// Optional controller output for title-matched haptic consequences.
/// </summary>
public interface IVibrationOutput
{
    /// <summary>
    /// Returns false when vibration cannot start.
    /// </summary>
    bool TryStart(TimeSpan duration);

    void Stop();
}
