/*
 * Keeps the latest 64 steps in memory, shared across threads behind one lock that both recording
 * and reading take.
 */
namespace SOLLERIA.App.Services.TikTok;

// A fixed-size, operator-readable trace of the Receiver handshake: it names the
// step and status without retaining the websocket address, cookies, or
// acknowledgement blocks.
internal static class LiveReceiverTrace
{
    private const int Capacity = 64;
    private static readonly Queue<ReceiverStep> Steps = new(Capacity);

    internal static void Record(string stage, int? status = null)
    {
        lock (Steps)
        {
            // When full, the oldest step is dropped so the newest always fits.
            if (Steps.Count == Capacity) Steps.Dequeue();
            Steps.Enqueue(new ReceiverStep(DateTimeOffset.UtcNow, stage, status));
        }
    }

    internal static ReceiverStep[] Snapshot()
    {
        // Returns a copy, oldest first, readable outside the lock.
        lock (Steps) return Steps.ToArray();
    }

    internal sealed record ReceiverStep(DateTimeOffset At, string Stage, int? Status);
}
