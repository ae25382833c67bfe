namespace Settings.Client.Notifications;

/// <summary>
/// Service for receiving real-time notifications about settings changes.
/// </summary>
public interface IValueChangeNotifier : IAsyncDisposable
{
    /// <summary>
    /// Starts listening for settings changes.
    /// </summary>
    /// <param name="environment">The environment to listen to.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StartAsync(string environment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stops listening for settings changes.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Event raised when settings change.
    /// </summary>
    event Func<string, string, Task>? SettingsChanged;
}
