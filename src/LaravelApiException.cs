using System;
using System.Collections.Generic;
using Newtonsoft.Json;

/// <summary>
/// Raised for any non-2xx response or transport failure. The 422 body is
/// Laravel's standard validation shape, surfaced as FieldErrors.
/// </summary>
public class LaravelApiException : Exception
{
    public int StatusCode { get; }
    public string Code { get; }
    public Dictionary<string, string[]> FieldErrors { get; }

    public LaravelApiException(int statusCode, string code, string message,
        Dictionary<string, string[]> fieldErrors = null) : base(message)
    {
        StatusCode = statusCode;
        Code = code;
        FieldErrors = fieldErrors;
    }

    /// <summary>
    /// Always returns an exception and never throws, whatever the body holds. The code falls back
    /// to "http_&lt;status&gt;", e.g. "http_404".
    /// </summary>
    public static LaravelApiException FromResponse(int statusCode, string body)
    {
        try
        {
            // Deserialized without the snake_case settings, which suits keys that are single words
            // like message, code and errors.
            var parsed = JsonConvert.DeserializeObject<ErrorBody>(body);
            if (parsed != null)
                return new LaravelApiException(statusCode, parsed.Code ?? $"http_{statusCode}",
                    parsed.Message ?? "Request failed.", parsed.Errors);
        }
        catch
        {
            // Non-JSON error body - fall through to the generic message.
        }
        // The raw body becomes the message when it isn't usable JSON, so an HTML error page would
        // show up as text here.
        return new LaravelApiException(statusCode, $"http_{statusCode}", string.IsNullOrEmpty(body) ? "Request failed." : body);
    }

    /// <summary>
    /// Field names must match the JSON keys the error body uses; renaming them silently drops those
    /// values.
    /// </summary>
    private class ErrorBody
    {
        public string Message;
        public string Code;
        public Dictionary<string, string[]> Errors;
    }
}

[Serializable]
public class AuthResponse
{
    public string Token;
    public string NakamaCustomId;
    public UserDto User;

    /// <summary>
    /// The one-time password of a freshly registered email account, present
    /// in non-production builds only.
    /// </summary>
    public string DevCode;
}

[Serializable]
public class UserDto
{
    public long Id;
    public string Username;
    public string AccountCode;
    public DateTime? JoinedAt;
    public string Country;
    public string Region;
    public bool IsGuest;
    public bool IsVerified;
    public string[] LinkedProviders;
    public StatsDto Stats;
    public ProgressionDto Progression;
}

[Serializable]
public class ProgressionDto
{
    // Season points power ranks; XP sums match levels.
    public string Season;
    /// <summary>
    /// Season points drive tiers and ranks; XP drives level. The two are separate counters.
    /// </summary>
    public long Points;
    public string Tier;
    public long Xp;
    public int Level;
    /// <summary>
    /// Nullable so "no next level" (for example at max level) can be told apart from a threshold of
    /// zero.
    /// </summary>
    public long? NextLevelXp;

    /// <summary>
    /// Whether this result counted towards ranks. A missing value reads as
    /// false.
    /// </summary>
    public bool Ranked;
}

[Serializable]
public class StatsDto
{
    public int Wins;
    public int Losses;
    public int CurrentStreak;
    public int BestStreak;
}

[Serializable]
public class WalletDto
{
    public long Coins;
    public long Diamonds;
}

[Serializable]
public class MeResponse
{
    public UserDto User;
    public WalletDto Wallet;
    public StatsDto Stats;
    public ProgressionDto Progression;
}

[Serializable]
public class RecentMatchDto
{
    public string MatchId;
    public string Mode;
    public string Outcome;
    public int PointsDelta;
    public int XpDelta;
    public DateTime? FinishedAt;

    /// <summary>
    /// Compares exactly and case-sensitively; any other outcome string, including draws, reads as
    /// not won.
    /// </summary>
    public bool Won => Outcome == "win";
}

[Serializable]
public class RecentMatchesResponse
{
    public List<RecentMatchDto> Matches;
    public int Page;
    public int PerPage;
    public bool HasMore;
    public int Total;
}

[Serializable]
public class LeaderboardResponse
{
    public List<LeaderboardEntryDto> Entries;
    public int Page;
    public int PerPage;
    public bool HasMore;
    public MyRankDto Me;

    public string Season;
    public string Window;
    public string Scope;
    public string Region;
}

[Serializable]
public class MyRankDto
{
    // Null is meaningful: the caller is signed in but hasn't scored yet,
    // which is not the same as being last.
    public int? Rank;
    public long Points;
    public string Tier;

    /// <summary>Whether your last result counted towards ranks.</summary>
    public bool Ranked;
}

[Serializable]
public class LeaderboardEntryDto
{
    public int Rank;
    public long UserId;
    public string Username;
    public string Country;
    public string Region;
    public string Tier;
    public long Points;
    public int CurrentStreak;
    public int Wins;
    public int Losses;
    public float Ratio;
}

[Serializable]
public class PurchaseResponse
{
    public string Sku;
    public WalletDto Wallet;
}

[Serializable]
public class ProgressionConfigDto
{
    public SeasonDto Season;
    public List<TierDto> Tiers;
    public Dictionary<string, long> Points;

    // XP curve, index = level.
    public List<long> Levels;
    public int MaxLevel;
}

[Serializable]
public class SeasonDto
{
    public string Key;
    public string StartsAt;
    public string EndsAt;
}

[Serializable]
public class TierDto
{
    public string Key;
    public string Label;
    public long MinPoints;
}

[Serializable]
public class MatchFeesDto
{
    public Dictionary<string, long> Fees;
}

/// <summary>One entry of the currency shop, as the backend describes it.</summary>
[Serializable]
public class CurrencyPackDto
{
    public string Sku;
    public string Name;

    /// <summary>"coins" or "diamonds".</summary>
    public string Currency;
    public int Amount;

    /// <summary>Display only.</summary>
    public string PriceLabel;
}

[Serializable]
public class CurrencyPacksResponse
{
    /// <summary>
    /// Whether the backend will grant currency for a purchase at all.
    /// </summary>
    public bool GrantsEnabled;

    /// <summary>
    /// Initialised so a response that omits "packs" still gives an empty list. An explicit null
    /// from the server would still replace it.
    /// </summary>
    public List<CurrencyPackDto> Packs = new List<CurrencyPackDto>();
}

[Serializable]
public class CurrencyGrantResponse
{
    public string Sku;
    public string Currency;
    public int Amount;
    public WalletDto Wallet;
}

/// <summary>
/// What the backend actually paid out for a finished match - its own
/// count, rather than the amount the host reported.
/// </summary>
[Serializable]
public class MatchCoinsResponse
{
    /// <summary>What the match was worth.</summary>
    public int CoinsAwarded;

    /// <summary>The part of <c>CoinsAwarded</c> that came as the victory bonus.</summary>
    public int BonusAwarded;

    /// <summary>
    /// True when the report was trimmed to the backend's plausibility ceiling.
    /// </summary>
    public bool Clamped;

    public WalletDto Wallet;
}

[Serializable]
public class LinkResponse
{
    public UserDto User;
    public string[] LinkedProviders;
    public string DevCode;
}

[Serializable]
public class SocialCredential
{
    public string Provider;
    public string Token;
}

[Serializable]
public class OkResponse
{
    public bool Ok;
    public UserDto User;

    /// <summary>
    /// Only present in non-production builds, so it stays null in production.
    /// </summary>
    public string DevCode;
}

[Serializable]
public class FriendCardDto
{
    public long Id;
    public string Username;
    public string AccountCode;
    public string Country;
    public string Region;
    public string Tier;
    public long Points;
    public int Level;
}

[Serializable]
public class FriendsResponse
{
    public List<FriendCardDto> Friends;
}

[Serializable]
public class FriendRequestDto
{
    public long Id;
    public FriendCardDto User;
    public string RequestedAt;
}

[Serializable]
public class FriendRequestsResponse
{
    public List<FriendRequestDto> Incoming;
    public List<FriendRequestDto> Outgoing;
}

[Serializable]
public class FriendSearchResponse
{
    public List<FriendCardDto> Results;
}

[Serializable]
public class FriendRequestCreatedDto
{
    public long Id;
    public string Status;
    public FriendCardDto User;
}

[Serializable]
public class ShopItemDto
{
    public string Sku;
    public string Name;
    public long PriceDiamonds;
    public long? PriceCoins;
    public bool Consumable;
}

[Serializable]
public class ShopItemsResponse
{
    public List<ShopItemDto> Items;
}
