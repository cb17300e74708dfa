/*
 * Cancellable async coupon operations: activating one by code and listing activated coupons, each
 * result wrapped in Result.
 */
using Hint.Common;
using Hint.Domain.Coupons;

namespace Hint.Application.Services;

public interface ICouponService
{
	Task<Result<CouponActivation>> ActivateCouponAsync(string code, CancellationToken cancellationToken);

	Task<Result<IReadOnlyList<CouponHistoryEntry>>> GetActivatedCouponsAsync(CancellationToken cancellationToken);
}
