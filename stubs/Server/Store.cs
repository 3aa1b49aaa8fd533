// Stand-in state of the central server and the identity service: accounts, tokens, captchas,
// plans, orders, wallet top-ups and one-time sign-in codes, held in memory. Accounts and
// sign-in tokens are kept in the data folder between runs, as a real server keeps them.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace StubServer;

public sealed class Account
{
    public required string Name { get; init; }
    public required string Password { get; set; }
    public string Uuid { get; init; } = Guid.NewGuid().ToString();
    public bool Unified { get; init; }
    public long ExpiresAt { get; set; }
    public long TrafficLimit { get; set; }
    public long TrafficUsed;
    public bool TrialUsed { get; set; }
    public long BalanceCents { get; set; }

    [JsonIgnore]
    public string Reason =>
        ExpiresAt == 0 ? "No active plan"
        : ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "Plan expired"
        : TrafficLimit > 0 && Interlocked.Read(ref TrafficUsed) >= TrafficLimit ? "Traffic used up"
        : "";

    [JsonIgnore] public bool Allowed => Reason.Length == 0;

    public long Used { get => Interlocked.Read(ref TrafficUsed); set => TrafficUsed = value; }

    [JsonIgnore]
    public object Json => new
    {
        username = Name, uuid = Uuid, expires_at = ExpiresAt, traffic_limit = TrafficLimit,
        traffic_used = Interlocked.Read(ref TrafficUsed), allowed = Allowed, reason = Reason,
        uc_managed = Unified, trial_used = TrialUsed,
    };
}

public sealed record Plan(long Id, string Name, string NameEn, int Days, int Minutes, bool Trial, long Traffic, long Daily, long PriceUsdCents, long PriceCents);

public sealed class Order
{
    public required long Id { get; init; }
    public required Account Owner { get; init; }
    public required Plan Plan { get; init; }
    public string Status { get; set; } = "pending";
    public object Json => new { id = Id, status = Status, plan_name = Plan.NameEn, amount_cents = Plan.PriceUsdCents };
}

public sealed class Topup
{
    public required string No { get; init; }
    public required Account Owner { get; init; }
    public required long AmountCents { get; init; }
    public string Status { get; set; } = "pending";
}

public sealed class Store
{
    private const long GiB = 1L << 30;

    public Dictionary<string, Account> Accounts { get; } = [];
    public Dictionary<string, Account> Tokens { get; } = [];
    public Dictionary<string, string> Captchas { get; } = [];
    public List<string> ResetRequests { get; } = [];
    public Dictionary<long, Order> Orders { get; } = [];
    public Dictionary<string, Topup> Topups { get; } = [];
    /// <summary>One-time codes of the identity service's sign-in page, then its sessions.</summary>
    public Dictionary<string, Account> SignInCodes { get; } = [];
    public Dictionary<string, Account> UcSessions { get; } = [];

    public List<Plan> Plans { get; } =
    [
        new(1, "免费体验", "Free trial", 0, 60, true, 1 * GiB, 0, 0, 0),
        new(2, "月付套餐", "Monthly", 30, 0, false, 100 * GiB, 0, 599, 3999),
        new(3, "每日畅享", "Daily pass", 30, 0, false, 0, 5 * GiB, 899, 5999),
    ];

    public static string NewId(int bytes = 16) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private sealed record Saved(List<Account> Accounts, Dictionary<string, string> Tokens);

    public void Save(string path)
    {
        lock (this)
            File.WriteAllText(path, JsonSerializer.Serialize(new Saved([.. Accounts.Values], Tokens.ToDictionary(t => t.Key, t => t.Value.Name))));
    }

    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path))!;
        foreach (var a in saved.Accounts) Accounts[a.Name] = a;
        foreach (var (token, name) in saved.Tokens) Tokens[token] = Accounts[name];
    }

    public string Login(Account account)
    {
        var token = NewId();
        Tokens[token] = account;
        return token;
    }

    /// <summary>A paid order makes its plan active: expiry and traffic allowance set, usage restarted.</summary>
    public void Activate(Order order)
    {
        var a = order.Owner;
        var p = order.Plan;
        order.Status = "paid";
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        a.ExpiresAt = Math.Max(now, a.ExpiresAt) + (p.Days > 0 ? p.Days * 86400L : p.Minutes * 60L);
        a.TrafficLimit = p.Traffic > 0 ? p.Traffic : p.Daily;
        Interlocked.Exchange(ref a.TrafficUsed, 0);
        if (p.Trial) a.TrialUsed = true;
    }
}
