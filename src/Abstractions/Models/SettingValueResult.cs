namespace Settings.Client.Abstractions.Models;

/// <summary>
/// The outcome of a settings read: the value on success, else an error message.
/// </summary>
/// <typeparam name="T">The settings type.</typeparam>
public sealed class SettingValueResult<T>
{
    private SettingValueResult(SettingValue<T>? value, string? errorMessage)
    {
        Value = value;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Gets whether the read succeeded.
    /// </summary>
    public bool IsSuccess => ErrorMessage is null;

    /// <summary>
    /// Gets the value; null on failure.
    /// </summary>
    public SettingValue<T>? Value { get; }

    /// <summary>
    /// Gets the value's version; null on failure.
    /// </summary>
    public int? Version => Value?.Version;

    /// <summary>
    /// Gets the error message; null on success.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Creates a successful result.
    /// </summary>
    public static SettingValueResult<T> Success(SettingValue<T> value) => new(value, null);

    /// <summary>
    /// Creates a failed result.
    /// </summary>
    public static SettingValueResult<T> Failure(string errorMessage) => new(null, errorMessage);
}
