/*
 * Reads feature name and version from a type's FeatureSettingsAttribute, turns a projection lambda
 * that builds an anonymous object into the JSON field names it selects, and deserializes JSON text
 * into the projection type. The methods share no state and can be called in any order.
 */
using Microsoft.Extensions.Logging;
using Settings.Client.Abstractions;
using System.Linq.Expressions;
using System.Text.Json;

namespace Settings.Client.Projections;

/// <summary>
/// Helper for extracting metadata from feature types and projections.
/// </summary>
public static class ProjectionHelper
{
    /// <summary>
    /// Extracts feature name and version from FeatureSettingsAttribute.
    /// </summary>
    public static (string FeatureName, int? Version) GetFeatureMetadata<TFeature>()
        where TFeature : class
    {
        // The inherit argument is false, so an attribute declared only on a base class is not
        // found and the type is rejected.
        var attr = typeof(TFeature).GetCustomAttributes(typeof(FeatureSettingsAttribute), false)
            .FirstOrDefault() as FeatureSettingsAttribute;

        if (attr == null)
            throw new InvalidOperationException(
                $"Type {typeof(TFeature).Name} must have FeatureSettingsAttribute");

        return (attr.FeatureName, attr.Version);
    }

    /// <summary>
    /// Extracts field names from projection expression.
    /// </summary>
    public static List<string> ExtractFieldNames<TFeature, TProjection>(
        Expression<Func<TFeature, TProjection>> projection)
    {
        // Only a NewExpression body is accepted, so x => x.Field or an object initializer such as
        // new Foo { A = x.A } is rejected.
        if (projection.Body is not NewExpression newExpr)
            throw new ArgumentException("Projection must be an anonymous type creation (x => new { x.Field1, x.Field2 })");

        var fieldNames = new List<string>();

        foreach (var arg in newExpr.Arguments)
        {
            // Arguments that are not plain member accesses, such as x.A + 1 or a method call, are
            // skipped silently, so the list can be shorter than the anonymous type's property
            // count.
            if (arg is MemberExpression memberExpr)
            {
                // Check if property has [JsonPropertyName] attribute
                var jsonAttr = memberExpr.Member.GetCustomAttributes(
                    typeof(System.Text.Json.Serialization.JsonPropertyNameAttribute), false)
                    .FirstOrDefault() as System.Text.Json.Serialization.JsonPropertyNameAttribute;

                // The attribute is read from the source member on TFeature: x.MaxItems gives
                // "maxItems", or "max" when that member carries [JsonPropertyName("max")].
                var fieldName = jsonAttr?.Name ?? ToCamelCase(memberExpr.Member.Name);
                fieldNames.Add(fieldName);
            }
        }

        return fieldNames;
    }

    /// <summary>
    /// Deserializes JSON data to projection type.
    /// </summary>
    public static TProjection? DeserializeProjection<TProjection>(
        string? jsonData,
        string featureName,
        JsonSerializerOptions? options,
        Microsoft.Extensions.Logging.ILogger logger)
    {
        // Null or empty input returns default, null for reference types, without logging.
        if (string.IsNullOrEmpty(jsonData))
            return default;

        try
        {
            return options != null
                ? JsonSerializer.Deserialize<TProjection>(jsonData, options)
                : JsonSerializer.Deserialize<TProjection>(jsonData);
        }
        catch (Exception ex)
        {
            // Any deserialization failure, including malformed JSON, is logged and swallowed, so
            // callers get default just as for empty input.
            logger.LogError(ex,
                "Failed to deserialize projection for feature {Feature}",
                featureName);
            return default;
        }
    }

    private static string ToCamelCase(string value)
    {
        // Only the first character changes: "URLPath" becomes "uRLPath", while an empty or
        // already-lowercase name is returned as is.
        if (string.IsNullOrEmpty(value) || char.IsLower(value[0]))
            return value;

        return char.ToLowerInvariant(value[0]) + value[1..];
    }
}
