namespace Hint.Domain.Coupons;

/// <summary>
/// One coupon activation as shown by the client's «История активаций» window.
/// </summary>
public sealed record CouponHistoryEntry(DateTimeOffset ActivatedAt, string Code, int Fuel);
