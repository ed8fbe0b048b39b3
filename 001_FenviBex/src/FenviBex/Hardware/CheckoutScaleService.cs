/*
 * Contracts and helpers for reading a weight from a serial-port checkout scale: a service
 * interface, its settings, result and progress records, a capture policy and a frame accumulator.
 * The policy fixes a ten-second deadline when it is created and asks for a retry after every
 * failed read until that deadline. The accumulator gathers text fragments from the port and
 * reports when a frame has ended with U+0003 (ETX).
 */
using System.IO.Ports;
using System.Text;

namespace FenviBex.Hardware;

public interface ICheckoutScaleService
{
    IReadOnlyList<string> ListPorts();
    Task<CheckoutScaleReadResult> ReadWeightAsync(CheckoutScaleSettings settings, CancellationToken cancellationToken = default, IProgress<CheckoutScaleProgress>? progress = null);
}

public enum CheckoutScaleResponseKind { Waiting, Failed, Unstable, Negative, Overload, Stable }

public sealed record CheckoutScaleSettings(
    bool Enabled,
    string PortName,
    int BaudRate,
    int WeightStartPosition
);

public sealed record CheckoutScaleReadResult(
    bool Success,
    decimal Weight,
    string Error,
    string RawResponse = "",
    CheckoutScaleResponseKind Kind = CheckoutScaleResponseKind.Failed
)
{
    public string Diagnostic { get; init; } = "";
}

public sealed record CheckoutScaleProgress(
    CheckoutScaleResponseKind Kind,
    string Message,
    decimal? Weight = null);

public sealed record CheckoutScaleCaptureObservation(
    bool ShouldRetry,
    CheckoutScaleReadResult Result);

public sealed class CheckoutScaleCapturePolicy
{
    public static readonly TimeSpan MaximumDuration = TimeSpan.FromSeconds(10);

    public CheckoutScaleCapturePolicy(DateTimeOffset startedAt)
    {
        // The deadline is fixed once: a capture started at 12:00:00 expires at 12:00:10.
        Deadline = startedAt.Add(MaximumDuration);
    }

    public DateTimeOffset Deadline { get; }

    public CheckoutScaleReadResult TimeoutResult => new(
        false,
        0m,
        "Falha ao pegar peso",
        "",
        CheckoutScaleResponseKind.Failed);

    /// <summary>
    /// The check is inclusive, so a read at exactly the deadline counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= Deadline;

    public CheckoutScaleCaptureObservation Observe(CheckoutScaleReadResult result) =>
        new(!result.Success, result);
}

public sealed class CheckoutScaleFrameAccumulator
{
    private readonly StringBuilder response = new();

    public bool IsComplete => response.ToString().Contains('\u0003');
    /// <summary>
    /// This is false only while a frame has begun with U+0002 but has no U+0003 yet, so a
    /// half-received frame is not parsed at timeout.
    /// </summary>
    public bool CanParseAtTimeout => !response.ToString().Contains('\u0002') ||
        IsComplete;
    public string Response => response.ToString();

    public void Append(string fragment)
    {
        // Null or empty fragments are ignored, which keeps the buffer unchanged.
        if (!string.IsNullOrEmpty(fragment)) response.Append(fragment);
    }
}
