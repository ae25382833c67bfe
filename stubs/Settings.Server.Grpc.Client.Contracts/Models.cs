// Stand-in for the settings server's contract package, which no registry serves: the code-first
// gRPC messages that Settings.Client sends and reads, with only the members that it uses.
using ProtoBuf;

namespace Settings.Server.Grpc.Client.Contracts.Models;

/// <summary>
/// A scope that settings are looked up in, such as tenant/acme, or global/global.
/// </summary>
[ProtoContract]
public sealed class ScopeDto
{
    /// <summary>
    /// Gets or sets the scope key, such as "tenant".
    /// </summary>
    [ProtoMember(1)]
    public string Key { get; set; } = "";

    /// <summary>
    /// Gets or sets the scope value, such as a tenant ID.
    /// </summary>
    [ProtoMember(2)]
    public string Value { get; set; } = "";
}

/// <summary>
/// Request for the settings of one feature.
/// </summary>
[ProtoContract]
public sealed class GetValueRequest
{
    /// <summary>
    /// Gets or sets the feature name.
    /// </summary>
    [ProtoMember(1)]
    public string FeatureName { get; set; } = "";

    /// <summary>
    /// Gets or sets the environment.
    /// </summary>
    [ProtoMember(2)]
    public string Environment { get; set; } = "";

    /// <summary>
    /// Gets or sets the version asked for; null asks for the latest.
    /// </summary>
    [ProtoMember(3)]
    public int? Version { get; set; }

    /// <summary>
    /// Gets or sets whether the scope's settings are laid over the global ones.
    /// </summary>
    [ProtoMember(4)]
    public bool MergeHierarchy { get; set; }

    /// <summary>
    /// Gets or sets the scope.
    /// </summary>
    [ProtoMember(5)]
    public ScopeDto? Scope { get; set; }
}

/// <summary>
/// Response with the settings of one feature.
/// </summary>
[ProtoContract]
public sealed class GetValueResponse
{
    /// <summary>
    /// Gets or sets the settings as a JSON object; empty when none were found.
    /// </summary>
    [ProtoMember(1)]
    public string? Data { get; set; }
}

/// <summary>
/// One feature of a batch request.
/// </summary>
[ProtoContract]
public sealed class FeatureValueRequestDto
{
    /// <summary>
    /// Gets or sets the feature name.
    /// </summary>
    [ProtoMember(1)]
    public string FeatureName { get; set; } = "";

    /// <summary>
    /// Gets or sets the fields to return; all fields when empty.
    /// </summary>
    [ProtoMember(2)]
    public List<string> Fields { get; set; } = new();

    /// <summary>
    /// Gets or sets the version asked for; null asks for the latest.
    /// </summary>
    [ProtoMember(3)]
    public int? Version { get; set; }
}

/// <summary>
/// Request for the settings of several features in one scope.
/// </summary>
[ProtoContract]
public sealed class GetBatchValuesRequest
{
    /// <summary>
    /// Gets or sets the environment.
    /// </summary>
    [ProtoMember(1)]
    public string Environment { get; set; } = "";

    /// <summary>
    /// Gets or sets the scope.
    /// </summary>
    [ProtoMember(2)]
    public ScopeDto? Scope { get; set; }

    /// <summary>
    /// Gets or sets the features asked for.
    /// </summary>
    [ProtoMember(3)]
    public List<FeatureValueRequestDto> Requests { get; set; } = new();
}

/// <summary>
/// The settings of one feature of a batch.
/// </summary>
[ProtoContract]
public sealed class FeatureValueResultDto
{
    /// <summary>
    /// Gets or sets the feature name.
    /// </summary>
    [ProtoMember(1)]
    public string FeatureName { get; set; } = "";

    /// <summary>
    /// Gets or sets the settings as a JSON object; empty when none were found.
    /// </summary>
    [ProtoMember(2)]
    public string? Data { get; set; }
}

/// <summary>
/// Response to a batch request: one result a request, in request order.
/// </summary>
[ProtoContract]
public sealed class GetBatchValuesResponse
{
    /// <summary>
    /// Gets or sets the results.
    /// </summary>
    [ProtoMember(1)]
    public List<FeatureValueResultDto> Results { get; set; } = new();
}
