/*
 * Contract that asynchronously requests a TrainerMode change and returns a Result wrapping
 * TrainerModeChange.
 */
using Hint.Common;
using Hint.Domain.Trainer;

namespace Hint.Application.Services;

public interface ITrainerModeService
{
	Task<Result<TrainerModeChange>> ChangeModeAsync(TrainerMode mode, CancellationToken cancellationToken);
}
