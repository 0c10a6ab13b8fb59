using System.Linq;
using System.Text.Json.Serialization;

namespace Dranoto.Core.Account;

/// <summary>The subscription as the web account reports it.</summary>
public sealed class AccountLicence
{
    /// <summary>
    /// Defaults apply when the web response leaves a field out.
    /// </summary>
    [JsonPropertyName("plan")] public string Plan { get; set; } = "Free";
    [JsonPropertyName("start")] public double Start { get; set; }
    /// <summary>
    /// Kept as numbers exactly as the web account sends them.
    /// </summary>
    [JsonPropertyName("expires")] public double Expires { get; set; }
    [JsonPropertyName("total_days")] public int TotalDays { get; set; } = 365;
    [JsonPropertyName("days_left")] public int DaysLeft { get; set; }
    [JsonPropertyName("renews")] public string Renews { get; set; } = "";
}

/// <summary>The account's billing details as the website reports them.</summary>
public sealed class AccountBilling
{
    [JsonPropertyName("plan")] public string Plan { get; set; } = "";
    [JsonPropertyName("price")] public string Price { get; set; } = "";
    [JsonPropertyName("period")] public string Period { get; set; } = "";
    [JsonPropertyName("payment_method")] public string? PaymentMethod { get; set; }
    /// <summary>
    /// Null when the response has no next payment.
    /// </summary>
    [JsonPropertyName("next_payment")] public double? NextPayment { get; set; }
}

/// <summary>The account this app instance is signed into - email, sign-up date, licence, billing and the
/// registered fleet - as the website reports it.</summary>
public sealed class AccountInfo
{
    [JsonPropertyName("email")] public string Email { get; set; } = "";
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("created")] public double Created { get; set; }
    [JsonPropertyName("licence")] public AccountLicence Licence { get; set; } = new();
    [JsonPropertyName("billing")] public AccountBilling Billing { get; set; } = new();
    [JsonPropertyName("has_passkey")] public bool HasPasskey { get; set; }
    [JsonPropertyName("list_key")] public string? ListKey { get; set; }
    [JsonPropertyName("devices")] public List<AccountDevice> Devices { get; set; } = [];

    /// <summary>
    /// The first device flagged IsThisPc, or null when none is.
    /// </summary>
    public AccountDevice? ThisPc => Devices.FirstOrDefault(d => d.IsThisPc);
    /// <summary>
    /// False both when this PC is not listed and when its Main flag is not true.
    /// </summary>
    public bool ThisPcIsMain => ThisPc?.Main == true;
}
