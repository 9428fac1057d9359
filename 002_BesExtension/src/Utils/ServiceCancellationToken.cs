/*
 * A process-wide cancellation source, plus a delay that checks it at least once per second.
 */
namespace BesExtension.Utils
{
    internal static class ServiceCancellationToken
    {
        public static CancellationTokenSource StopCancellationToken { get; set; } = new CancellationTokenSource();

        public static async Task<bool> DelayWithServiceCancellationTokenCheck(int milliseconds)
        {
            // The token is not passed to Task.Delay, so a cancel is noticed up to a second late.
            // For example, 2500 ms runs as 1000, 1000 and 500, and then the value is −500 and the
            // loop ends.
            while (milliseconds > 0 && !StopCancellationToken.Token.IsCancellationRequested)
            {
                // Execute Delay by periods for cooperative cancellation check, otherwise only the timeout is checked in Delay
                if (milliseconds < 1000)
                {
                    await Task.Delay(milliseconds);
                }
                else
                {
                    await Task.Delay(1000);
                }
                milliseconds -= 1000;
            }
            // True means a stop was requested, possibly before the full time passed.
            return StopCancellationToken.Token.IsCancellationRequested;
        }
    }
}
