namespace EasilyFramework.Core.Security;

/// <summary>
/// The signed-in user of the current request or flow.
/// </summary>
public interface ICurrentUser
{
    /// <summary>
    /// Null when nobody is signed in.
    /// </summary>
    string? Id { get; }
}
