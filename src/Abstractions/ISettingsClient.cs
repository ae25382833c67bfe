using System.Text.Json;
using Settings.Client.Abstractions.Models;

namespace Settings.Client.Abstractions;

/// <summary>
/// Reads the settings of one feature from the settings server.
/// </summary>
public interface ISettingsClient
{
    /// <summary>
    /// Gets the settings of a feature in a scope, deserialized to <typeparamref name="T"/>.
    /// </summary>
    /// <typeparam name="T">Target type representing the full feature settings.</typeparam>
    /// <param name="feature">Feature name.</param>
    /// <param name="scopeKey">Scope key, such as "tenant"; "global" when null.</param>
    /// <param name="scopeValue">Scope value, such as a tenant ID; "global" when null.</param>
    /// <param name="version">Version to read; the latest when null.</param>
    /// <param name="jsonOptions">JSON options for deserializing to the target type.</param>
    /// <param name="mergeHierarchy">Whether the scope's settings are laid over the global ones.</param>
    /// <param name="cancellationToken">Cancellation token for the request.</param>
    /// <returns>The settings, or a failure with its error message.</returns>
    Task<SettingValueResult<T>> GetFeatureSettingsAsync<T>(
        string feature,
        string? scopeKey = null,
        string? scopeValue = null,
        int? version = null,
        JsonSerializerOptions? jsonOptions = null,
        bool mergeHierarchy = true,
        CancellationToken cancellationToken = default)
        where T : class;
}
