/*
 * Maps an attempt number to a wait: 0 gives 200 ms and 1 to 3 give 10, 20 and 30 seconds. Any
 * other number, including 4 upward or a negative one, falls back to 200 ms.
 */
namespace GALDALIA.BEM.FileTransfer.Policies;

public class RetryDelayCalculator : IRetryDelayCalculator
{
    public TimeSpan Calculate(int attemptNumber)
    {
        switch (attemptNumber)
        {
            case 0:
                return TimeSpan.FromMilliseconds(200);
            case 1:
                return TimeSpan.FromSeconds(10);
            case 2:
                return TimeSpan.FromSeconds(20);
            case 3:
                return TimeSpan.FromSeconds(30);
            default:
                return TimeSpan.FromMilliseconds(200);
        }
    }
}
