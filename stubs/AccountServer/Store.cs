// Stand-in for the game's account service (REST, in memory): the state (accounts, tokens, wallets,
// matches, friendships) and the fixed tables (shop, packs, fees, progression, regions).
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AccountServer;

/// <summary>A refused request: answered as <c>{message, code, errors}</c> with this status.</summary>
public sealed class ApiError(int status, string code, string message, Dictionary<string, string[]>? errors = null)
    : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public Dictionary<string, string[]>? Errors { get; } = errors;

    /// <summary>422 with one field error, Laravel's validation shape.</summary>
    public static ApiError Field(string field, string message) =>
        new(422, "validation_failed", message, new() { [field] = [message] });
}

public sealed class Account
{
    public long Id;
    public string Username = "";
    public string AccountCode = "";
    public DateTime JoinedAt = DateTime.UtcNow;
    public string? Country;
    public string? DeviceId;          // set while a guest of that device
    public string? Email;
    public string? Password;
    public bool Verified;
    public string? VerifyCode, ResetCode;
    public List<string> Providers = new();
    public long Coins = Tables.StartCoins, Diamonds = Tables.StartDiamonds;
    public long Points, Xp;
    public bool Ranked;               // has played a ranked (online) match this season
    public int CurrentStreak, BestStreak;
    public List<MatchRecord> Matches = new();                        // newest last
    public Dictionary<string, object> Replies = new();               // idempotency key -> first answer
    public bool IsGuest => DeviceId != null && Email == null && Providers.Count == 0;
    public string? Region => Tables.RegionOf(Country);
}

public sealed record MatchRecord(string MatchId, string Mode, string Outcome, int PointsDelta, int XpDelta,
    DateTime FinishedAt, bool Ranked);

public sealed class Friendship
{
    public long Id, From, To;         // From asked To
    public bool Accepted;
    public DateTime RequestedAt = DateTime.UtcNow;
}

/// <summary>The fixed numbers of this stand-in.</summary>
public static class Tables
{
    // A new account starts with the client's own first-launch wallet (Wallet.DefaultFor: 10000 coins, 24 gems).
    public const long StartCoins = 10000, StartDiamonds = 24;

    // Entry fee per mode key (GameModeExtensions.ToModeKey); MatchFees' example is 100 coins for 1v1.
    public static readonly Dictionary<string, long> Fees = new() { ["1v1"] = 100, ["2v2"] = 100, ["5v5"] = 100, ["FFA"] = 100 };

    // Plausibility ceilings of a coin report (economy.match_coins_max, economy.objective_bonus_max).
    public const int MatchCoinsMax = 500, ObjectiveBonusMax = 250;

    // Gear sold for coins or diamonds (ShopScreen / StoreScreen SKUs); one charge each.
    public static readonly (string Sku, string Name, long Coins, long Diamonds)[] Shop =
    {
        ("GlueGloves", "Sticky Gloves", 200, 2),
        ("DoubleJumpShoes", "Double Jump", 250, 3),
        ("InvisibleCloak", "Invisibility Cloak", 300, 3),
        ("Dash", "Dash", 150, 2),
        ("StaminaJuice", "Stamina Juice", 100, 1),
    };

    // Real-money packs (CoinStoreScreen / JewelStoreScreen cards). Listed, never fulfilled here.
    public static readonly (string Sku, string Name, string Currency, int Amount, string Price)[] Packs =
    {
        ("coins_starter", "Starter", "coins", 1000, "AED 20"), ("coins_bronze", "Bronze", "coins", 2500, "AED 45"),
        ("coins_silver", "Silver", "coins", 5500, "AED 85"), ("coins_gold", "Gold", "coins", 12000, "AED 150"),
        ("coins_platinum", "Platinum", "coins", 25000, "AED 300"), ("coins_titan", "Titan", "coins", 50000, "AED 500"),
        ("diamonds_starter", "Starter", "diamonds", 10, "AED 20"), ("diamonds_bronze", "Bronze", "diamonds", 25, "AED 45"),
        ("diamonds_silver", "Silver", "diamonds", 50, "AED 85"), ("diamonds_gold", "Gold", "diamonds", 100, "AED 150"),
        ("diamonds_platinum", "Platinum", "diamonds", 250, "AED 300"), ("diamonds_titan", "Titan", "diamonds", 500, "AED 500"),
    };

    // Tier ladder (TierPresentation keys, lowest first) and the per-result numbers.
    public static readonly (string Key, string Label, long MinPoints)[] Tiers =
        { ("noob", "Noob", 0), ("pro", "Pro", 500), ("legend", "Legend", 2000), ("titan", "Titan", 5000) };
    public const int WinPoints = 25, LossPoints = -10, WinXp = 100, LossXp = 40;

    // Levels[level - 1] is the total XP that level needs (ProgressionConfig.XpForLevel).
    public const int MaxLevel = 30;
    public static readonly long[] Levels = Enumerable.Range(1, MaxLevel).Select(l => 50L * (l - 1) * l).ToArray();

    // One season, the current calendar quarter.
    public const string Season = "s1";
    public static readonly DateTime SeasonStart = new(DateTime.UtcNow.Year, (DateTime.UtcNow.Month - 1) / 3 * 3 + 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public static readonly DateTime SeasonEnd = SeasonStart.AddMonths(3).AddSeconds(-1);

    // Region of a country, grouped as RegionLabels names them (countries of the client's CountryPicker).
    static readonly Dictionary<string, string> Regions = new[]
    {
        ("NA", "US CA"), ("LATAM", "MX BR AR CL CO"), ("EU", "GB IE FR DE ES PT IT NL SE PL TR RU UA"),
        ("MENA", "AE SA QA EG MA NG ZA PK"), ("APAC", "IN BD CN JP KR TH VN PH ID MY SG AU NZ"),
    }.SelectMany(r => r.Item2.Split(' ').Select(c => (c, r.Item1))).ToDictionary(x => x.c, x => x.Item2);
    public static readonly string[] RegionCodes = { "NA", "LATAM", "EU", "MENA", "APAC" };
    public static string? RegionOf(string? country) => country != null && Regions.TryGetValue(country, out var r) ? r : null;

    public static string TierOf(long points) => Tiers.Last(t => points >= t.MinPoints).Key;
    public static int LevelOf(long xp) => Math.Max(1, Levels.Count(need => xp >= need));
}

/// <summary>All state, in memory. Every request runs under <see cref="Gate"/>.</summary>
public sealed class Store
{
    public readonly object Gate = new();
    public readonly List<Account> Accounts = new();
    public readonly Dictionary<string, Account> Tokens = new();
    public readonly Dictionary<string, Account> Social = new();       // "provider:token" -> account
    public readonly List<Friendship> Friendships = new();
    long _nextId = 1;                                                  // users and friendships share one sequence

    static readonly Regex NamePattern = new("^[A-Za-z0-9_]{3,24}$");
    static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public long NextId() => _nextId++;

    public Account Create()
    {
        var a = new Account { Id = NextId() };
        a.Username = "Runner_" + a.Id;
        do a.AccountCode = RandomCode(8); while (Accounts.Any(x => x.AccountCode == a.AccountCode));
        Accounts.Add(a);
        return a;
    }

    public string IssueToken(Account a)
    {
        var token = a.Id + "|" + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
        Tokens[token] = a;
        return token;
    }

    public Account? FindByEmail(string? email) => email == null ? null : Accounts.FirstOrDefault(a => a.Email == email.Trim().ToLowerInvariant());
    public Account? Find(long id) => Accounts.FirstOrDefault(a => a.Id == id);

    // ---- validation

    public string CheckUsername(string? name, Account? self)
    {
        name = name?.Trim();
        if (name == null || !NamePattern.IsMatch(name)) throw ApiError.Field("username", "Names are 3-24 letters, numbers or _.");
        if (Accounts.Any(a => a != self && string.Equals(a.Username, name, StringComparison.OrdinalIgnoreCase)))
            throw ApiError.Field("username", "That name is taken.");
        return name;
    }

    public static string CheckEmail(string? email)
    {
        email = email?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(email) || !EmailPattern.IsMatch(email) || email.Length > 255)
            throw ApiError.Field("email", "The email must be a valid email address.");
        return email;
    }

    public static string CheckPassword(string? password)
    {
        if (string.IsNullOrEmpty(password) || password.Length < 8)
            throw ApiError.Field("password", "The password must be at least 8 characters.");
        return password;
    }

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    static string RandomCode(int length)
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        return new string(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
    }

    // ---- matches

    /// <summary>Banks a coin report (once per key). A solo run is recorded with it; an online match's row comes from its
    /// game server's result (<see cref="RecordMatch"/>), so its report only banks the coins.</summary>
    public object BankCoins(Account a, string key, string matchId, bool solo, long coins, long bonus)
    {
        if (a.Replies.TryGetValue(key, out var first)) return WithWallet((MatchCoins) first, a);
        if (coins < 0) throw ApiError.Field("coins", "The coins must be at least 0.");
        if (bonus < 0) throw ApiError.Field("objective_bonus", "The objective bonus must be at least 0.");

        int paidCoins = (int) Math.Min(coins, Tables.MatchCoinsMax);
        int paidBonus = (int) Math.Min(bonus, Tables.ObjectiveBonusMax);
        var award = new MatchCoins(paidCoins + paidBonus, paidBonus, paidCoins != coins || paidBonus != bonus);
        a.Coins += award.Awarded;

        // A solo report carries no outcome: a victory bonus marks a win, as the response's bonus_awarded says.
        if (solo) RecordMatch(a, matchId, "Solo", paidBonus > 0, ranked: false);

        a.Replies[key] = award;
        return WithWallet(award, a);
    }

    /// <summary>Records a finished match for the account: its row, XP, streak and (ranked) points.</summary>
    public void RecordMatch(Account a, string matchId, string mode, bool won, bool ranked)
    {
        int points = 0;
        if (ranked)
        {
            points = (int) (Math.Max(0, a.Points + (won ? Tables.WinPoints : Tables.LossPoints)) - a.Points);
            a.Points += points;
            a.Ranked = true;
        }
        int xp = won ? Tables.WinXp : Tables.LossXp;
        a.Xp = Math.Min(a.Xp + xp, Tables.Levels[^1]);
        a.CurrentStreak = won ? a.CurrentStreak + 1 : 0;
        a.BestStreak = Math.Max(a.BestStreak, a.CurrentStreak);
        a.Matches.Add(new MatchRecord(matchId, mode, won ? "win" : "loss", points, xp, DateTime.UtcNow, ranked));
    }

    sealed record MatchCoins(int Awarded, int Bonus, bool Clamped);

    static object WithWallet(MatchCoins m, Account a) => new
    {
        coins_awarded = m.Awarded, bonus_awarded = m.Bonus, clamped = m.Clamped, wallet = Json.Wallet(a),
    };

    // ---- friends

    public IEnumerable<Friendship> FriendshipsOf(Account a) => Friendships.Where(f => f.From == a.Id || f.To == a.Id);
    public IEnumerable<Account> FriendsOf(Account a) =>
        FriendshipsOf(a).Where(f => f.Accepted).Select(f => Find(f.From == a.Id ? f.To : f.From)!).Where(x => x != null);
}
