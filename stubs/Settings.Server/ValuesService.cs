// Stand-in for the settings server, which can't be had here: answers IValuesService from the
// entries of its settings file.
using System.Text.Json;
using System.Text.Json.Nodes;
using ProtoBuf.Grpc;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Client.Contracts.Services;

namespace Settings.Server;

/// <summary>
/// Serves feature settings from the settings file's entries.
/// </summary>
public sealed class ValuesService : IValuesService
{
    private const string Global = "global";
    private readonly IReadOnlyList<SettingsEntry> _entries;

    /// <summary>
    /// Initializes a new instance of the <see cref="ValuesService"/> class.
    /// </summary>
    public ValuesService(IReadOnlyList<SettingsEntry> entries)
    {
        _entries = entries;
    }

    /// <inheritdoc />
    public Task<GetValueResponse> GetValueAsync(GetValueRequest request, CallContext context = default)
    {
        var found = Find(request.Environment, request.FeatureName, request.Version, request.Scope, request.MergeHierarchy);
        return Task.FromResult(new GetValueResponse { Data = found?.ToJsonString() ?? "" });
    }

    /// <inheritdoc />
    public Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request, CallContext context = default)
    {
        var response = new GetBatchValuesResponse();
        foreach (var item in request.Requests)
        {
            var found = Find(request.Environment, item.FeatureName, item.Version, request.Scope, mergeHierarchy: true);
            if (found is not null && item.Fields.Count > 0)
            {
                foreach (var name in found.Select(property => property.Key).Except(item.Fields).ToList())
                {
                    found.Remove(name);
                }
            }
            response.Results.Add(new FeatureValueResultDto { FeatureName = item.FeatureName, Data = found?.ToJsonString() ?? "" });
        }
        return Task.FromResult(response);
    }

    /// <summary>
    /// Finds a feature at the version asked for, or its highest. With the hierarchy merged, the
    /// scope's top-level properties are laid over the global entry's; without it, the scope's
    /// entry stands alone. Null when nothing is found.
    /// </summary>
    private JsonObject? Find(string environment, string feature, int? version, ScopeDto? scope, bool mergeHierarchy)
    {
        var candidates = _entries.Where(e => e.Environment == environment && e.Feature == feature).ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        var wanted = version ?? candidates.Max(e => e.Version);
        var atVersion = candidates.Where(e => e.Version == wanted).ToList();
        var exact = atVersion.FirstOrDefault(e => e.ScopeKey == scope?.Key && e.ScopeValue == scope?.Value);
        var global = mergeHierarchy ? atVersion.FirstOrDefault(e => e.ScopeKey == Global && e.ScopeValue == Global) : null;

        var result = global is null ? null : JsonObject.Create(global.Value);
        if (exact is not null)
        {
            result ??= new JsonObject();
            foreach (var property in exact.Value.EnumerateObject())
            {
                result[property.Name] = JsonSerializer.SerializeToNode(property.Value);
            }
        }
        return result;
    }
}
