/*
 * Maps a retry attempt number to the delay to wait before retrying.
 */
namespace GALDALIA.BEM.FileTransfer.Policies;

public interface IRetryDelayCalculator
{
    TimeSpan Calculate(int attemptNumber);
}
