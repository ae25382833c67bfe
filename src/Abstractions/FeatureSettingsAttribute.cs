namespace Settings.Client.Abstractions;

/// <summary>
/// Names the feature, and optionally the version, whose settings a type holds.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class FeatureSettingsAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance for the latest version of a feature.
    /// </summary>
    /// <param name="featureName">The feature name.</param>
    public FeatureSettingsAttribute(string featureName)
    {
        FeatureName = featureName;
    }

    /// <summary>
    /// Initializes a new instance for one version of a feature.
    /// </summary>
    /// <param name="featureName">The feature name.</param>
    /// <param name="version">The version.</param>
    public FeatureSettingsAttribute(string featureName, int version)
        : this(featureName)
    {
        Version = version;
    }

    /// <summary>
    /// Gets the feature name.
    /// </summary>
    public string FeatureName { get; }

    /// <summary>
    /// Gets the version; null for the latest.
    /// </summary>
    public int? Version { get; }
}
