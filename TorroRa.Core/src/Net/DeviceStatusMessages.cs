/*
 * Records that System.Text.Json fills from the service's snake_case JSON replies.
 * AccountStatusResponse resolves each limit from its own top-level fields first, then from the
 * nested Limits block. The Resolved properties are computed on every read, so a missing or invalid
 * limit raises JsonException when the property is read, not during deserialization.
 */
namespace TorroRa.Core.Net;

using System.Text.Json.Serialization;

public sealed record DeviceStatusResponse(
    [property: JsonPropertyName("phone_name")]
    string PhoneName
);

/// <summary>
/// Every field is optional, so a partial or absent nested block still deserializes.
/// </summary>
public sealed record AccountLimitsResponse(
    [property: JsonPropertyName("max_file_bytes")]
    long? MaxFileBytes = null,
    [property: JsonPropertyName("max_item_bytes")]
    long? MaxItemBytes = null,
    [property: JsonPropertyName("daily_transfer_bytes")]
    long? DailyTransferBytes = null,
    [property: JsonPropertyName("daily_transfer_allowance")]
    long? DailyTransferAllowance = null,
    [property: JsonPropertyName("max_pcs")]
    int? MaxPcs = null
);

public sealed record AccountStatusResponse(
    [property: JsonPropertyName("plan")]
    string? Plan,
    [property: JsonPropertyName("limits")]
    AccountLimitsResponse? Limits = null,
    [property: JsonPropertyName("max_item_bytes")]
    long? MaxItemBytes = null,
    [property: JsonPropertyName("max_file_bytes")]
    long? MaxFileBytes = null,
    [property: JsonPropertyName("daily_transfer_allowance")]
    long? DailyTransferAllowance = null,
    [property: JsonPropertyName("daily_transfer_bytes")]
    long? DailyTransferBytes = null,
    [property: JsonPropertyName("max_pcs")]
    int? MaxPcs = null
)
{
    public string ResolvedPlan => State.AccountPlans.Normalize(Plan);

    public long ResolvedMaxItemBytes
    {
        get
        {
            // The order is top-level item, top-level file, nested item, nested file. For example,
            // top-level max_file_bytes of 1048576 wins over any nested value.
            var maxItemBytes = MaxItemBytes
                ?? MaxFileBytes
                ?? Limits?.MaxItemBytes
                ?? Limits?.MaxFileBytes
                ?? throw new System.Text.Json.JsonException(
                    "The account response did not include a file size limit.");

            // Even a value that was found is rejected if this check fails.
            if (!State.AccountPlanCache.IsValidMaxItemBytes(maxItemBytes))
            {
                throw new System.Text.Json.JsonException(
                    "The account response included an invalid file size limit.");
            }

            return maxItemBytes;
        }
    }

    /// <summary>
    /// The allowance is tried before the bytes field at each level. Unlike the other limits, this
    /// yields null when none is present instead of throwing.
    /// </summary>
    public long? ResolvedDailyTransferBytes =>
        DailyTransferAllowance
        ?? DailyTransferBytes
        ?? Limits?.DailyTransferAllowance
        ?? Limits?.DailyTransferBytes;

    /// <summary>
    /// The PC limit is required, and the value is returned without any range check.
    /// </summary>
    public int ResolvedMaxPcs =>
        MaxPcs
        ?? Limits?.MaxPcs
        ?? throw new System.Text.Json.JsonException(
            "The account response did not include a PC limit.");
}

/// <summary>
/// The creation time stays as the raw JSON string and is not parsed.
/// </summary>
public sealed record CreateItemResponse(
    [property: JsonPropertyName("item_id")]
    string ItemId,
    [property: JsonPropertyName("created_at")]
    string CreatedAt
);
