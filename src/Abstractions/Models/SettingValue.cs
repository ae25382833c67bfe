namespace Settings.Client.Abstractions.Models;

/// <summary>
/// The settings of a feature, with their version.
/// </summary>
/// <typeparam name="T">The settings type.</typeparam>
public sealed class SettingValue<T>
{
    private SettingValue(T value, int version, string featureName)
    {
        Value = value;
        Version = version;
        FeatureName = featureName;
    }

    /// <summary>
    /// Gets the settings.
    /// </summary>
    public T Value { get; }

    /// <summary>
    /// Gets the version.
    /// </summary>
    public int Version { get; }

    /// <summary>
    /// Gets the feature name.
    /// </summary>
    public string FeatureName { get; }

    /// <summary>
    /// Creates a setting value.
    /// </summary>
    public static SettingValue<T> Create(T value, int version, string featureName) =>
        new(value, version, featureName);
}
