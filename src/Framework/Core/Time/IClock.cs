namespace EasilyFramework.Core.Time;

/// <summary>
/// Supplies the current time, so that it can be fixed or shifted.
/// </summary>
public interface IClock
{
    DateTime Now { get; }
}
