/*
 * Fetches feature settings from a remote server over one gRPC channel, which the class opens in
 * its constructor and closes on disposal. A single-feature call builds a value request, turns a
 * null scope key or value into "global", deserializes the returned JSON into the caller's type and
 * wraps it in a success or failure result. Only gRPC errors escape that call. The batch overloads,
 * for two to ten features, read each feature's name and version from its type and the wanted
 * fields from a projection expression, send one batch request, then match each returned entry to
 * its request by feature name and pass the JSON to ProjectionHelper to build each projection. From
 * five features up, InRequestOrder first rebuilds the result list in request order and the entries
 * are then read by index. Environment and serializer settings come from the options object read
 * once at construction and shared by every call.
 */
using System.Text.Json;
using ProtoBuf.Grpc.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Grpc.Core;
using Grpc.Net.Client;
using Settings.Server.Grpc.Client.Contracts.Models;
using Settings.Server.Grpc.Client.Contracts.Services;
using Settings.Client.Configuration;
using Settings.Client.Abstractions;
using Settings.Client.Abstractions.Models;
using Settings.Client.Logging;
using Settings.Client.Projections;
using System.Linq.Expressions;

namespace Settings.Client;

/// <summary>
/// Client for retrieving remote settings from gRPC server
/// </summary>
public sealed class SettingsClient : ISettingsClient, IDisposable, IAsyncDisposable
{
	/// <summary>
	/// Owned by this instance: it is created in the constructor and disposed by Dispose or
	/// DisposeAsync. The service proxy below is bound to it, so the proxy should not be used once
	/// the client is disposed.
	/// </summary>
	private readonly GrpcChannel _channel;
	/// <summary>
	/// Code-first proxy built from the channel by protobuf-net.Grpc. Every network call in this
	/// class, single or batch, goes through this one object, including the pass-through
	/// CallBatchValuesAsync.
	/// </summary>
	private readonly IValuesService _valuesService;
	/// <summary>
	/// The options object taken once in the constructor. Every call reads Environment and
	/// JsonSerializerOptions from this same instance. ServerAddress is used only when the channel
	/// is built.
	/// </summary>
	private readonly SettingsClientOptions _options;
	/// <summary>
	/// Used for this class's own log messages and also passed to
	/// ProjectionHelper.DeserializeProjection, so both kinds of message share this logger's
	/// category.
	/// </summary>
	private readonly ILogger<SettingsClient> _logger;

	/// <summary>
	/// Initializes a new instance of the SettingsClient
	/// </summary>
	/// <param name="options">Configuration options</param>
	/// <param name="logger">Logger instance</param>
	public SettingsClient(IOptions<SettingsClientOptions> options, ILogger<SettingsClient> logger)
	{
		// IOptions.Value is read once and the client keeps that object rather than the IOptions
		// wrapper. Later configuration reloads delivered through other options interfaces do not
		// reach an existing client.
		_options = options.Value;
		_logger = logger;

		// One channel per client instance, reused by every request. The address is read only here,
		// so changing ServerAddress afterwards does not redirect a client that already exists.
		_channel = GrpcChannel.ForAddress(_options.ServerAddress);
		// The proxy is typed by the IValuesService contract. GetValueAsync and
		// GetBatchValuesAsync, the two operations this class calls, both come from it and share
		// the channel above.
		_valuesService = _channel.CreateGrpcService<IValuesService>();
	}

	/// <summary>
	/// Gets raw settings as JSON from the gRPC server for a single feature.
	/// This method returns the settings data without any version wrapping.
	/// </summary>
	/// <typeparam name="T">Target type representing the full feature settings</typeparam>
	/// <param name="feature">Feature name</param>
	/// <param name="scopeKey">Scope key to filter settings (e.g., "tenant", "user", "global")</param>
	/// <param name="scopeValue">Scope value to filter settings (e.g., tenant ID, user ID)</param>
	/// <param name="version">Specific version to retrieve (optional). If not provided, returns latest version.</param>
	/// <param name="jsonOptions">JSON serialization options for deserializing to the target type</param>
	/// <param name="mergeHierarchy">If true, merges settings from parent scopes. If false, returns only exact scope match.</param>
	/// <param name="cancellationToken">Cancellation token for the request</param>
	/// <returns>Settings result with the deserialized value or error information</returns>
	public async Task<SettingValueResult<T>> GetFeatureSettingsAsync<T>(
		string feature,
		string? scopeKey = null,
		string? scopeValue = null,
		int? version = null,
		JsonSerializerOptions? jsonOptions = null,
		bool mergeHierarchy = true,
		CancellationToken cancellationToken = default)
		where T : class
	{
		// Failures such as JSON errors become a Failure result instead of an exception. A gRPC
		// error (RpcException) reaches the caller, so that the resilience decorator can retry it,
		// count it and fall back to a cached value.
		try
		{
			// Scope key and value default to "global" independently. For example, scopeKey
			// "tenant" with a null scopeValue sends Key "tenant" and Value "global", and two nulls
			// send "global"/"global". The batch overloads apply no such default. Environment
			// always comes from the options, never from the caller.
			var request = new GetValueRequest
			{
				FeatureName = feature,
				Environment = _options.Environment,
				Version = version,
				MergeHierarchy = mergeHierarchy,
				Scope = new ScopeDto { Key = scopeKey ?? "global", Value = scopeValue ?? "global" }
			};

			// Only this call goes to the network. The cancellation token is forwarded to it, so
			// cancelling, or the resilience pipeline's timeout, interrupts this request.
			var response = await _valuesService.GetValueAsync(request, cancellationToken);

			// Null and empty Data are handled the same way and become a Failure before
			// deserialization. JsonSerializer therefore never receives an empty or null string,
			// which it would reject with an exception.
			if (string.IsNullOrEmpty(response.Data))
			{
				// This branch logs its own message with the feature name and returns before the
				// catch block, so an empty response is logged once, as an empty response, and not
				// as a general error.
				SettingsClientLogMessages.EmptySettingsResponse(_logger, feature);
				return SettingValueResult<T>.Failure("Empty settings response");
			}

			// Use provided options or fall back to default options
			JsonSerializerOptions? serializerOptions = jsonOptions ?? _options.JsonSerializerOptions;

			// A caller-supplied jsonOptions replaces the configured options entirely; the two are
			// not merged. Malformed JSON or a type mismatch throws JsonException, which the catch
			// block below turns into a Failure carrying the exception message.
			T? value = JsonSerializer.Deserialize<T>(response.Data, serializerOptions);

			// Deserialize returns null when the payload is the JSON literal null. A server that
			// answers with "null" therefore produces this Failure, never a Success holding no
			// value.
			if (value == null)
			{
				return SettingValueResult<T>.Failure("Failed to deserialize settings");
			}

			// Create a SettingValue wrapper since the gRPC response doesn't include it
			var settingValue = SettingValue<T>.Create(value, version ?? 1, feature);
			// The version given to SettingValue.Create above is the requested one, or 1 when none
			// was requested. It is not read from the response, so a request for the latest version
			// passes 1 whatever version the server holds.
			return SettingValueResult<T>.Success(settingValue);
		}
		catch (Exception ex) when (ex is not RpcException)
		{
			// The filter lets RpcException through untouched. Every other exception type raised in
			// the try block is caught here, logged with the exception object and turned into a
			// Failure. That includes a JsonException from deserialization or an
			// OperationCanceledException raised inside the block.
			SettingsClientLogMessages.ErrorRetrievingSettings(_logger, ex, feature);
			// The result keeps only the message text. The exception itself, with its type and
			// inner exceptions, is available only through the log entry written just before.
			return SettingValueResult<T>.Failure($"Error: {ex.Message}");
		}
	}

	/// <summary>
	/// Gets multiple features from server with 2 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TProjection1, TProjection2>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
	{
		// The caller names no feature. The name and the version of each entry are read from
		// TFeature1 and TFeature2 through ProjectionHelper, so the feature types decide what is
		// fetched.
		var (feature1Name, version1) = ProjectionHelper.GetFeatureMetadata<TFeature1>();
		var (feature2Name, version2) = ProjectionHelper.GetFeatureMetadata<TFeature2>();

		// The expressions are only handed to ExtractFieldNames and are never compiled or run here.
		// The names that come back go into each entry's Fields.
		var fields1 = ProjectionHelper.ExtractFieldNames(projection1);
		var fields2 = ProjectionHelper.ExtractFieldNames(projection2);

		// Scope is sent exactly as given, with no "global" default. Environment comes from the
		// options. The list capacity matches the two entries. Entry order does not decide where
		// results land, because the results are matched by name below.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(2)
			{
				new() { FeatureName = feature1Name, Fields = fields1, Version = version1 },
				new() { FeatureName = feature2Name, Fields = fields2, Version = version2 }
			}
		};

		// Not wrapped in try/catch. An RpcException, a cancellation or any other failure of the
		// batch call reaches the caller, unlike GetFeatureSettingsAsync, which turns non-gRPC
		// errors into a Failure.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lookup uses exact, case-sensitive string equality on FeatureName. If the server returns
		// a name twice, the first entry wins. If it returns none, the variable is null. If both
		// feature types resolve to the same name, both slots get that same entry.
		var result1 = response.Results.FirstOrDefault(r => r.FeatureName == feature1Name);
		var result2 = response.Results.FirstOrDefault(r => r.FeatureName == feature2Name);

		// When no result was found, null Data is passed and DeserializeProjection decides what
		// that slot becomes. The configured serializer options are always used; unlike the
		// single-feature method, there is no per-call override.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(result1?.Data, feature1Name, _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(result2?.Data, feature2Name, _options.JsonSerializerOptions, _logger);

		// Tuple positions follow the type-parameter order, whatever order the server used in its
		// reply.
		return (projection1Result, projection2Result);
	}

	/// <summary>
	/// Gets multiple features from server with 3 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TProjection1, TProjection2, TProjection3>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
	{
		// Same steps as the two-feature overload with a third entry: metadata from each type,
		// field names from each projection, one batch call, then a lookup by name for each
		// feature.
		var (feature1Name, version1) = ProjectionHelper.GetFeatureMetadata<TFeature1>();
		var (feature2Name, version2) = ProjectionHelper.GetFeatureMetadata<TFeature2>();
		var (feature3Name, version3) = ProjectionHelper.GetFeatureMetadata<TFeature3>();

		var fields1 = ProjectionHelper.ExtractFieldNames(projection1);
		var fields2 = ProjectionHelper.ExtractFieldNames(projection2);
		var fields3 = ProjectionHelper.ExtractFieldNames(projection3);

		// Capacity three matches the three entries. Scope and environment are treated exactly as
		// in the two-feature version.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(3)
			{
				new() { FeatureName = feature1Name, Fields = fields1, Version = version1 },
				new() { FeatureName = feature2Name, Fields = fields2, Version = version2 },
				new() { FeatureName = feature3Name, Fields = fields3, Version = version3 }
			}
		};

		// All three features come back in one round trip. Any failure of this call goes to the
		// caller unchanged.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Results whose names match no requested feature are ignored. A requested feature missing
		// from the reply leaves its variable null, and null Data is then passed on below.
		var result1 = response.Results.FirstOrDefault(r => r.FeatureName == feature1Name);
		var result2 = response.Results.FirstOrDefault(r => r.FeatureName == feature2Name);
		var result3 = response.Results.FirstOrDefault(r => r.FeatureName == feature3Name);

		// The requested feature name is passed even when no result was found, so
		// DeserializeProjection always receives the name of the slot it is filling.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(result1?.Data, feature1Name, _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(result2?.Data, feature2Name, _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(result3?.Data, feature3Name, _options.JsonSerializerOptions, _logger);

		// Element order is TFeature1, TFeature2, TFeature3, independent of the reply's order.
		return (projection1Result, projection2Result, projection3Result);
	}

	/// <summary>
	/// Gets multiple features from server with 4 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TProjection1, TProjection2, TProjection3, TProjection4>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
	{
		// Name-based matching, as in the two- and three-feature overloads.
		var (feature1Name, version1) = ProjectionHelper.GetFeatureMetadata<TFeature1>();
		var (feature2Name, version2) = ProjectionHelper.GetFeatureMetadata<TFeature2>();
		var (feature3Name, version3) = ProjectionHelper.GetFeatureMetadata<TFeature3>();
		var (feature4Name, version4) = ProjectionHelper.GetFeatureMetadata<TFeature4>();

		// Metadata lookup and field extraction all run before the request is built, so anything
		// they throw surfaces before a request is sent. Each type's metadata is read once here and
		// reused for both the name and the version.
		var fields1 = ProjectionHelper.ExtractFieldNames(projection1);
		var fields2 = ProjectionHelper.ExtractFieldNames(projection2);
		var fields3 = ProjectionHelper.ExtractFieldNames(projection3);
		var fields4 = ProjectionHelper.ExtractFieldNames(projection4);

		// Four entries with capacity four. Scope is passed unchanged and environment comes from
		// the options, as in the smaller overloads.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(4)
			{
				new() { FeatureName = feature1Name, Fields = fields1, Version = version1 },
				new() { FeatureName = feature2Name, Fields = fields2, Version = version2 },
				new() { FeatureName = feature3Name, Fields = fields3, Version = version3 },
				new() { FeatureName = feature4Name, Fields = fields4, Version = version4 }
			}
		};

		// A single round trip for the four features. Exceptions from the call propagate.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Each lookup scans the whole result list, so the cost grows with features times results.
		// With four features and four returned entries, that is at most sixteen name comparisons.
		var result1 = response.Results.FirstOrDefault(r => r.FeatureName == feature1Name);
		var result2 = response.Results.FirstOrDefault(r => r.FeatureName == feature2Name);
		var result3 = response.Results.FirstOrDefault(r => r.FeatureName == feature3Name);
		var result4 = response.Results.FirstOrDefault(r => r.FeatureName == feature4Name);

		// Each slot is built only from the entry that matched its own feature name. A reordered
		// reply therefore cannot mix up the projections.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(result1?.Data, feature1Name, _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(result2?.Data, feature2Name, _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(result3?.Data, feature3Name, _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(result4?.Data, feature4Name, _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature4.
		return (projection1Result, projection2Result, projection3Result, projection4Result);
	}

	/// <summary>
	/// Gets multiple features from server with 5 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
	{
		// Here GetFeatureMetadata is called twice per entry, once for FeatureName and once for
		// Version, and ExtractFieldNames once. The order of the entries is the order
		// InRequestOrder later uses to place the results.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(5)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version }
			}
		};

		// No try/catch. Exceptions from the call reach the caller.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// The results are lined up with the requests by feature name, as the smaller overloads
		// match them, and then read by position. So each projection gets its own feature's data
		// in any response order, and a feature the server did not return gives a default.
		response.Results = InRequestOrder(request, response);
		// After InRequestOrder, index i holds the entry for request i. Example: requests A, B, C,
		// D, E and a reply of E, A, C give A, then B with no Data set, then C, then D with no Data
		// set, then E. Indexes 1 and 3 therefore pass no data, under the names B and D.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		// The name passed for each slot is the aligned entry's name, which equals the requested
		// feature name. The empty-string fallback applies only if that name is null.
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature5.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result);
	}

	/// <summary>
	/// Gets multiple features from server with 6 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TFeature6, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		Expression<Func<TFeature6, TProjection6>> projection6,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
		where TFeature6 : class
	{
		// Same construction as the five-feature overload, with six entries and capacity six.
		// GetFeatureMetadata again runs twice per entry.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(6)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature6>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection6), Version = ProjectionHelper.GetFeatureMetadata<TFeature6>().Version }
			}
		};

		// One batch call for all six features. Exceptions propagate to the caller.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lined up by name, as in the five-feature overload, so indexes 0 through 5 follow the
		// six requests.
		response.Results = InRequestOrder(request, response);
		// Slots 0 through 5 map to TFeature1 through TFeature6. InRequestOrder returns exactly one
		// entry per request, so all six indexes exist.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection6Result = ProjectionHelper.DeserializeProjection<TProjection6>(response.Results[5]?.Data, response.Results[5]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows the type parameters, not the reply.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result, projection6Result);
	}

	/// <summary>
	/// Gets multiple features from server with 7 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TFeature6, TFeature7, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		Expression<Func<TFeature6, TProjection6>> projection6,
		Expression<Func<TFeature7, TProjection7>> projection7,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
		where TFeature6 : class
		where TFeature7 : class
	{
		// Seven entries, with capacity seven. Each entry's name and version come from its own
		// feature type.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(7)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature6>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection6), Version = ProjectionHelper.GetFeatureMetadata<TFeature6>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature7>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection7), Version = ProjectionHelper.GetFeatureMetadata<TFeature7>().Version }
			}
		};

		// A single round trip; no local error handling.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lined up by name, as in the five-feature overload, so a response shorter than seven
		// results gives a default projection for each missing feature.
		response.Results = InRequestOrder(request, response);
		// Every index from 0 to 6 is filled by InRequestOrder. Each slot holds the first reply
		// entry with its feature's name, or an entry without data when the server skipped that
		// feature.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection6Result = ProjectionHelper.DeserializeProjection<TProjection6>(response.Results[5]?.Data, response.Results[5]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		// Index 6 is the last of the seven aligned entries and belongs to TFeature7.
		var projection7Result = ProjectionHelper.DeserializeProjection<TProjection7>(response.Results[6]?.Data, response.Results[6]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature7.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result, projection6Result, projection7Result);
	}

	/// <summary>
	/// Gets multiple features from server with 8 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TFeature6, TFeature7, TFeature8, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		Expression<Func<TFeature6, TProjection6>> projection6,
		Expression<Func<TFeature7, TProjection7>> projection7,
		Expression<Func<TFeature8, TProjection8>> projection8,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
		where TFeature6 : class
		where TFeature7 : class
		where TFeature8 : class
	{
		// Eight entries, with capacity eight. Scope is sent as given, with no default.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(8)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature6>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection6), Version = ProjectionHelper.GetFeatureMetadata<TFeature6>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature7>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection7), Version = ProjectionHelper.GetFeatureMetadata<TFeature7>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature8>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection8), Version = ProjectionHelper.GetFeatureMetadata<TFeature8>().Version }
			}
		};

		// One batch call for all eight features. Failures reach the caller.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lined up by name, as in the five-feature overload, so neither a shorter nor a reordered
		// response assigns another feature's data to a slot.
		response.Results = InRequestOrder(request, response);
		// Results are read by position only after alignment. Duplicate requested names would read
		// the same reply entry into both slots.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection6Result = ProjectionHelper.DeserializeProjection<TProjection6>(response.Results[5]?.Data, response.Results[5]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection7Result = ProjectionHelper.DeserializeProjection<TProjection7>(response.Results[6]?.Data, response.Results[6]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		// Index 7 belongs to TFeature8 and is present even if the server returned fewer entries.
		var projection8Result = ProjectionHelper.DeserializeProjection<TProjection8>(response.Results[7]?.Data, response.Results[7]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature8.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result, projection6Result, projection7Result, projection8Result);
	}

	/// <summary>
	/// Gets multiple features from server with 9 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8, TProjection9)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TFeature6, TFeature7, TFeature8, TFeature9, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8, TProjection9>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		Expression<Func<TFeature6, TProjection6>> projection6,
		Expression<Func<TFeature7, TProjection7>> projection7,
		Expression<Func<TFeature8, TProjection8>> projection8,
		Expression<Func<TFeature9, TProjection9>> projection9,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
		where TFeature6 : class
		where TFeature7 : class
		where TFeature8 : class
		where TFeature9 : class
	{
		// Nine entries, with capacity nine. Name, fields and version are all taken before the
		// call.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(9)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature6>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection6), Version = ProjectionHelper.GetFeatureMetadata<TFeature6>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature7>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection7), Version = ProjectionHelper.GetFeatureMetadata<TFeature7>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature8>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection8), Version = ProjectionHelper.GetFeatureMetadata<TFeature8>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature9>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection9), Version = ProjectionHelper.GetFeatureMetadata<TFeature9>().Version }
			}
		};

		// A single round trip; exceptions propagate.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lined up by name, as in the five-feature overload, then read by position.
		response.Results = InRequestOrder(request, response);
		// Slots 0 through 8 correspond to TFeature1 through TFeature9 in request order.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection6Result = ProjectionHelper.DeserializeProjection<TProjection6>(response.Results[5]?.Data, response.Results[5]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection7Result = ProjectionHelper.DeserializeProjection<TProjection7>(response.Results[6]?.Data, response.Results[6]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection8Result = ProjectionHelper.DeserializeProjection<TProjection8>(response.Results[7]?.Data, response.Results[7]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		// Index 8 is the ninth aligned entry. Without alignment, a reply with only eight entries
		// would have no index 8.
		var projection9Result = ProjectionHelper.DeserializeProjection<TProjection9>(response.Results[8]?.Data, response.Results[8]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature9.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result, projection6Result, projection7Result, projection8Result, projection9Result);
	}

	/// <summary>
	/// Gets multiple features from server with 10 features to reduce round trips
	/// </summary>
	public async Task<(TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8, TProjection9, TProjection10)> GetFeaturesSettingsAsync<TFeature1, TFeature2, TFeature3, TFeature4, TFeature5, TFeature6, TFeature7, TFeature8, TFeature9, TFeature10, TProjection1, TProjection2, TProjection3, TProjection4, TProjection5, TProjection6, TProjection7, TProjection8, TProjection9, TProjection10>(
		string scopeKey, string scopeValue,
		Expression<Func<TFeature1, TProjection1>> projection1,
		Expression<Func<TFeature2, TProjection2>> projection2,
		Expression<Func<TFeature3, TProjection3>> projection3,
		Expression<Func<TFeature4, TProjection4>> projection4,
		Expression<Func<TFeature5, TProjection5>> projection5,
		Expression<Func<TFeature6, TProjection6>> projection6,
		Expression<Func<TFeature7, TProjection7>> projection7,
		Expression<Func<TFeature8, TProjection8>> projection8,
		Expression<Func<TFeature9, TProjection9>> projection9,
		Expression<Func<TFeature10, TProjection10>> projection10,
		CancellationToken cancellationToken = default)
		where TFeature1 : class
		where TFeature2 : class
		where TFeature3 : class
		where TFeature4 : class
		where TFeature5 : class
		where TFeature6 : class
		where TFeature7 : class
		where TFeature8 : class
		where TFeature9 : class
		where TFeature10 : class
	{
		// Ten entries, with capacity ten, the largest batch the typed overloads build.
		var request = new GetBatchValuesRequest
		{
			Environment = _options.Environment,
			Scope = new ScopeDto { Key = scopeKey, Value = scopeValue },
			Requests = new List<FeatureValueRequestDto>(10)
			{
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature1>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection1), Version = ProjectionHelper.GetFeatureMetadata<TFeature1>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature2>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection2), Version = ProjectionHelper.GetFeatureMetadata<TFeature2>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature3>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection3), Version = ProjectionHelper.GetFeatureMetadata<TFeature3>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature4>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection4), Version = ProjectionHelper.GetFeatureMetadata<TFeature4>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature5>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection5), Version = ProjectionHelper.GetFeatureMetadata<TFeature5>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature6>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection6), Version = ProjectionHelper.GetFeatureMetadata<TFeature6>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature7>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection7), Version = ProjectionHelper.GetFeatureMetadata<TFeature7>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature8>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection8), Version = ProjectionHelper.GetFeatureMetadata<TFeature8>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature9>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection9), Version = ProjectionHelper.GetFeatureMetadata<TFeature9>().Version },
				new() { FeatureName = ProjectionHelper.GetFeatureMetadata<TFeature10>().FeatureName, Fields = ProjectionHelper.ExtractFieldNames(projection10), Version = ProjectionHelper.GetFeatureMetadata<TFeature10>().Version }
			}
		};

		// One round trip for ten features. There is no try/catch.
		var response = await _valuesService.GetBatchValuesAsync(request, cancellationToken);

		// Lined up by name, as in the five-feature overload, so index 9 exists even when the
		// server returns fewer than ten results.
		response.Results = InRequestOrder(request, response);
		// The aligned list has ten entries, one per request, read here from index 0 upward.
		var projection1Result = ProjectionHelper.DeserializeProjection<TProjection1>(response.Results[0]?.Data, response.Results[0]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection2Result = ProjectionHelper.DeserializeProjection<TProjection2>(response.Results[1]?.Data, response.Results[1]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection3Result = ProjectionHelper.DeserializeProjection<TProjection3>(response.Results[2]?.Data, response.Results[2]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection4Result = ProjectionHelper.DeserializeProjection<TProjection4>(response.Results[3]?.Data, response.Results[3]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection5Result = ProjectionHelper.DeserializeProjection<TProjection5>(response.Results[4]?.Data, response.Results[4]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection6Result = ProjectionHelper.DeserializeProjection<TProjection6>(response.Results[5]?.Data, response.Results[5]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection7Result = ProjectionHelper.DeserializeProjection<TProjection7>(response.Results[6]?.Data, response.Results[6]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection8Result = ProjectionHelper.DeserializeProjection<TProjection8>(response.Results[7]?.Data, response.Results[7]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		var projection9Result = ProjectionHelper.DeserializeProjection<TProjection9>(response.Results[8]?.Data, response.Results[8]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);
		// The tenth slot reads index 9 from the aligned list, not from the raw reply.
		var projection10Result = ProjectionHelper.DeserializeProjection<TProjection10>(response.Results[9]?.Data, response.Results[9]?.FeatureName ?? "", _options.JsonSerializerOptions, _logger);

		// Element order follows TFeature1 through TFeature10.
		return (projection1Result, projection2Result, projection3Result, projection4Result, projection5Result, projection6Result, projection7Result, projection8Result, projection9Result, projection10Result);
	}

	/// <summary>
	/// The batch results in request order, each found by its feature name, the first match
	/// winning; a feature the server did not return gets an entry without data.
	/// </summary>
	private static List<FeatureValueResultDto> InRequestOrder(GetBatchValuesRequest request, GetBatchValuesResponse response) =>
		request.Requests
			.Select(r => response.Results.FirstOrDefault(result => result.FeatureName == r.FeatureName)
				?? new FeatureValueResultDto { FeatureName = r.FeatureName })
			.ToList();

	/// <summary>
	/// Gets multiple features from server in a single batch request.
	/// This method retrieves settings for multiple features concurrently, reducing round trips and improving performance.
	/// Each feature request can specify its own version and field selection independently.
	/// </summary>
	/// <param name="request">Batch request containing multiple feature requests, environment, and scope</param>
	/// <param name="cancellationToken">Cancellation token for the request</param>
	/// <returns>Batch response containing results for all requested features</returns>
	public async Task<GetBatchValuesResponse> CallBatchValuesAsync(
		GetBatchValuesRequest request,
		CancellationToken cancellationToken = default)
	{
		// Passes the request to the server unchanged. There is no environment fill-in, scope
		// default or error handling, so the caller owns all of these.
		return await _valuesService.GetBatchValuesAsync(request, cancellationToken);
	}

	/// <summary>
	/// Disposes the gRPC channel
	/// </summary>
	public void Dispose()
	{
		// The channel is the only resource this class releases. The options and the logger come
		// from outside and are left alone.
		_channel?.Dispose();
	}

	/// <summary>
	/// Disposes the gRPC channel asynchronously
	/// </summary>
	public async ValueTask DisposeAsync()
	{
		// Same synchronous disposal as Dispose. The work is already done before the returned
		// ValueTask is awaited, so await using has the same effect as a plain Dispose.
		_channel?.Dispose();
		// Awaiting an already completed task adds no asynchronous work, so the returned ValueTask
		// completes synchronously.
		await Task.CompletedTask;
	}
}
