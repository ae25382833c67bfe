// Reads settings from a settings server as a caller of Settings.Client would.
// Usage: dotnet run --project example -- <server address> <environment>
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Settings.Client;
using Settings.Client.Abstractions;

// Both the server address and the environment are required. With fewer arguments the program
// prints its usage and exits with code 1 before building any services.
if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: Settings.Client.Example <server address> <environment>");
    return 1;
}

var services = new ServiceCollection().AddLogging();
services.AddSettingsClient(options =>
{
    options.ServerAddress = args[0];
    options.Environment = args[1];
    // The server's settings use camelCase names.
    options.JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
});
// await using disposes the provider, and the services it built, when the top-level program ends.
await using var provider = services.BuildServiceProvider();

var client = provider.GetRequiredService<ISettingsClient>();
foreach (var (scopeKey, scopeValue) in new[] { ("global", "global"), ("tenant", "acme") })
{
    var result = await client.GetFeatureSettingsAsync<CheckoutSettings>("checkout", scopeKey, scopeValue);
    // result.Value is the SettingValue wrapper, and its Value is the CheckoutSettings. Serializing
    // with default options prints PascalCase names such as MaxItems, unlike the camelCase names
    // read from the server.
    Console.WriteLine($"checkout at {scopeKey}/{scopeValue}: " +
        (result.IsSuccess ? JsonSerializer.Serialize(result.Value!.Value) : result.ErrorMessage));
}

var missing = await client.GetFeatureSettingsAsync<CheckoutSettings>("no-such-feature");
Console.WriteLine($"no-such-feature: {missing.ErrorMessage}");

// The batch reads live on the concrete SettingsClient, since ISettingsClient offers only
// single-feature reads.
var settingsClient = provider.GetRequiredService<SettingsClient>();
// Each projection's parameter type picks its feature through FeatureSettings, and the members it
// copies name the fields asked for: here only maxItems and pageSize.
var (checkout, search) = await settingsClient.GetFeaturesSettingsAsync("tenant", "acme",
    (CheckoutSettings x) => new { x.MaxItems },
    (SearchSettings x) => new { x.PageSize });
Console.WriteLine($"batch at tenant/acme: checkout maxItems {checkout?.MaxItems}, search pageSize {search?.PageSize}");
return 0;

[FeatureSettings("checkout")]
sealed class CheckoutSettings
{
    public int MaxItems { get; set; }
    public bool ExpressEnabled { get; set; }
    public string? Currency { get; set; }
}

[FeatureSettings("search")]
sealed class SearchSettings
{
    public int PageSize { get; set; }
    public bool FuzzyMatching { get; set; }
}
