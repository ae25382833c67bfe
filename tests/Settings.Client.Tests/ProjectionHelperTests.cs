/*
 * Tests ProjectionHelper on a marked and an unmarked settings class: field names come from the
 * members a projection copies, and the feature name and version come from FeatureSettings.
 */
using System.Text.Json.Serialization;
using Settings.Client.Abstractions;
using Settings.Client.Projections;

namespace Settings.Client.Tests;

public sealed class ProjectionHelperTests
{
    [FeatureSettings("checkout", 3)]
    private sealed class Checkout
    {
        public int MaxItems { get; set; }

        [JsonPropertyName("express_enabled")]
        public bool ExpressEnabled { get; set; }
    }

    private sealed class Unmarked
    {
    }

    [Fact]
    public void ExtractFieldNames_CamelCasesMembers_HonoursJsonPropertyName_AndSkipsComputedValues()
    {
        var fields = ProjectionHelper.ExtractFieldNames(
            (Checkout x) => new { x.MaxItems, x.ExpressEnabled, Doubled = x.MaxItems * 2 });

        // MaxItems becomes maxItems, and ExpressEnabled takes its JsonPropertyName. Doubled is
        // left out because it is computed rather than copied from a member.
        Assert.Equal(["maxItems", "express_enabled"], fields);
    }

    [Fact]
    public void ExtractFieldNames_RejectsAProjectionThatIsNotAnObjectCreation()
    {
        Assert.Throws<ArgumentException>(() => ProjectionHelper.ExtractFieldNames((Checkout x) => x.MaxItems));
    }

    [Fact]
    public void GetFeatureMetadata_ReadsTheAttribute_AndRejectsATypeWithout()
    {
        // The version comes back as an int? so that a FeatureSettings without a version can report
        // null.
        Assert.Equal(("checkout", (int?)3), ProjectionHelper.GetFeatureMetadata<Checkout>());
        Assert.Throws<InvalidOperationException>(() => ProjectionHelper.GetFeatureMetadata<Unmarked>());
    }
}
