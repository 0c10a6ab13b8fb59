/*
 * Classes that System.Text.Json fills from the spam bank's lookup reply, each property bound to a
 * snake_case JSON name by its attribute. ScamChecker reads Verdict, Reports, Reporters, Categories
 * and DomainReports to weight its score, and VerdictText turns the verdict into a label.
 */
using System.Text.Json.Serialization;

namespace Dranoto.Core.Spam;

/// <summary>One reason/category count from the Dranoto Spam Quarantine community bank.</summary>
public sealed class SpamCategoryCount
{
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("count")] public int Count { get; set; }
}

/// <summary>One comment a member left when reporting.</summary>
public sealed class SpamComment
{
    [JsonPropertyName("category")] public string Category { get; set; } = "";
    [JsonPropertyName("comment")] public string Comment { get; set; } = "";
    [JsonPropertyName("date")] public string Date { get; set; } = "";
}

/// <summary>What the Dranoto Spam Quarantine knows about something.</summary>
public sealed class SpamLookup
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("value")] public string Value { get; set; } = "";
    [JsonPropertyName("display")] public string Display { get; set; }
    /// <summary>
    /// Defaults to unknown when the reply leaves it out, which adds nothing in ScamChecker and
    /// shows as 'No reports'.
    /// </summary>
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = "unknown";
    [JsonPropertyName("status")] public string Status { get; set; } = "";
    [JsonPropertyName("reports")] public int Reports { get; set; }
    [JsonPropertyName("reporters")] public int Reporters { get; set; }
    [JsonPropertyName("comments")] public List<SpamComment> Comments { get; set; }
    [JsonPropertyName("categories")] public List<SpamCategoryCount> Categories { get; set; } = new();
    [JsonPropertyName("last_reported")] public string LastReported { get; set; }
    /// <summary>
    /// Nullable, so a reply without a domain count stays null rather than 0; ScamChecker only
    /// scores it above 2.
    /// </summary>
    [JsonPropertyName("domain_reports")] public int? DomainReports { get; set; }
    [JsonPropertyName("note")] public string Note { get; set; }

    /// <summary>
    /// Not serialized; any verdict other than the three known ones, including unknown, reads as 'No
    /// reports'.
    /// </summary>
    [JsonIgnore]
    public string VerdictText => Verdict switch
    {
        "spam" => "SPAM - widely reported",
        "likely_spam" => "Likely spam",
        "suspicious" => "Reported - not yet confirmed",
        _ => "No reports",
    };
}
