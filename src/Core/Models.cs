namespace VaLink.Core;

/// <summary>An error answer of the central server (Status 0: no answer at all).</summary>
public sealed class CentralException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

public sealed record CaptchaInfo(bool Required, string Id, byte[]? Image);

public sealed record LoginResult(string Token, string ShareKey, AccountSnapshot User);

public sealed class AccountSnapshot
{
    public string Username { get; init; } = "";
    public string Uuid { get; init; } = "";
    public long ExpiresAt { get; init; }
    public long TrafficLimit { get; init; }
    public long TrafficUsed { get; init; }
    public bool Allowed { get; init; }
    public string Reason { get; init; } = "";
    public bool UcManaged { get; init; }
    public bool TrialUsed { get; init; }
}

public sealed class PlanInfo
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string NameEn { get; init; } = "";
    public int DurationDays { get; init; }
    public int DurationMinutes { get; init; }
    public bool IsTrial { get; init; }
    public long TrafficBytes { get; init; }
    public long DailyTrafficBytes { get; init; }
    public long PriceUSDCents { get; init; }
    public long PriceCents { get; init; }
    public bool Enabled { get; init; }
}

public sealed class OrderInfo
{
    public long Id { get; init; }
    public string Status { get; init; } = "";
    public string PlanName { get; init; } = "";
    public long AmountCents { get; init; }
}
