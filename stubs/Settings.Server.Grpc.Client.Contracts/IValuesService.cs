// Stand-in for the settings server's contract package, which no registry serves: the code-first
// gRPC service that Settings.Client calls.
using ProtoBuf.Grpc.Configuration;
using Settings.Server.Grpc.Client.Contracts.Models;

namespace Settings.Server.Grpc.Client.Contracts.Services;

/// <summary>
/// Reads feature settings from the settings server.
/// </summary>
[Service("settings.ValuesService")]
public interface IValuesService
{
    /// <summary>
    /// Gets the settings of one feature.
    /// </summary>
    Task<GetValueResponse> GetValueAsync(GetValueRequest request);

    /// <summary>
    /// Gets the settings of several features in one call.
    /// </summary>
    Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request);
}
