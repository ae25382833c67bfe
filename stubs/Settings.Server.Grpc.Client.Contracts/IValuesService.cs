// Stand-in for the settings server's contract package, which no registry serves: the code-first
// gRPC service that Settings.Client calls.
using ProtoBuf.Grpc;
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
    /// <param name="request">The request.</param>
    /// <param name="context">The call's context, such as its cancellation token.</param>
    Task<GetValueResponse> GetValueAsync(GetValueRequest request, CallContext context = default);

    /// <summary>
    /// Gets the settings of several features in one call.
    /// </summary>
    /// <param name="request">The request.</param>
    /// <param name="context">The call's context, such as its cancellation token.</param>
    Task<GetBatchValuesResponse> GetBatchValuesAsync(GetBatchValuesRequest request, CallContext context = default);
}
