namespace Hint.Domain.Coupons;

/// <summary>Result of activating a promotional coupon code ("Пополнить свечи").</summary>
public sealed record CouponActivation(bool Success, string Code);
