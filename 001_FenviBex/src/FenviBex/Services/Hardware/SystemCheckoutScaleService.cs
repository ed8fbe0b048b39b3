/*
 * Reads a weight from a checkout scale over a serial port. ReadWeightAsync lets only one read run
 * at a time and moves the blocking serial work onto a thread-pool task. It turns every failure
 * except caller cancellation into a failed result. ReadWindows repeatedly sends a one-byte
 * request, gathers the reply with CheckoutScaleFrameAccumulator and parses it with
 * CheckoutScaleParser. CheckoutScaleCapturePolicy then decides whether to accept the reply or keep
 * trying until its maximum duration runs out, and progress is reported along the way.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;

namespace FenviBex.Hardware;

public sealed class SystemCheckoutScaleService : ICheckoutScaleService
{
	private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);

	public IReadOnlyList<string> ListPorts()
	{
		return SerialPort.GetPortNames().OrderBy((string name) => name, StringComparer.OrdinalIgnoreCase).ToArray();
	}

	public async Task<CheckoutScaleReadResult> ReadWeightAsync(CheckoutScaleSettings settings, CancellationToken cancellationToken = default(CancellationToken), IProgress<CheckoutScaleProgress> progress = null)
	{
		// A zero timeout makes a call that arrives while a read is running fail at once instead of
		// queueing; the gate is released only in the finally below, which is reached only after it
		// was acquired.
		if (!(await gate.WaitAsync(0, cancellationToken)))
		{
			return new CheckoutScaleReadResult(Success: false, 0m, "Pesagem falhou");
		}
		try
		{
			return await Task.Run(() => ReadWindows(settings, progress, cancellationToken), cancellationToken);
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (OperationCanceledException)
		{
			return new CheckoutScaleReadResult(Success: false, 0m, "Pesagem falhou");
		}
		catch (Exception ex)
		{
			// Other errors, such as a port that cannot be opened, are logged with the port name
			// and returned with the exception message as Diagnostic.
			AppErrorLog.Write(ex, "Falha ao ler balança em " + settings.PortName + ".");
			return new CheckoutScaleReadResult(Success: false, 0m, "Pesagem falhou")
			{
				Diagnostic = ex.Message
			};
		}
		finally
		{
			gate.Release();
		}
	}

	private static CheckoutScaleReadResult ReadWindows(CheckoutScaleSettings settings, IProgress<CheckoutScaleProgress> progress, CancellationToken cancellationToken)
	{
		// A disabled scale, a blank port name or a non-positive baud rate fails without touching
		// the port.
		if (!settings.Enabled || string.IsNullOrWhiteSpace(settings.PortName) || settings.BaudRate <= 0)
		{
			return new CheckoutScaleReadResult(Success: false, 0m, "Pesagem falhou");
		}
		using (SerialPort port = new SerialPort(settings.PortName.Trim(), settings.BaudRate, Parity.None, 8, StopBits.One)
		{
			Handshake = Handshake.None,
			ReadTimeout = 150,
			WriteTimeout = 500,
			Encoding = Encoding.Latin1
		})
		{
			port.Open();
			CheckoutScaleCapturePolicy capturePolicy = new CheckoutScaleCapturePolicy(DateTimeOffset.UtcNow);
			string latestResponse = "";
			Stopwatch timer = Stopwatch.StartNew();
			if (progress != null)
			{
				progress.Report(new CheckoutScaleProgress(CheckoutScaleResponseKind.Waiting, "Capturando peso"));
			}
			while (timer.Elapsed < CheckoutScaleCapturePolicy.MaximumDuration)
			{
				cancellationToken.ThrowIfCancellationRequested();
				// Stale bytes from an earlier reply are discarded so that each parse sees only the
				// reply to this request, which is a single byte of value 5.
				port.DiscardInBuffer();
				port.Write(new byte[1] { 5 }, 0, 1);
				CheckoutScaleFrameAccumulator accumulator = new CheckoutScaleFrameAccumulator();
				// Each request gets up to 800 ms for a reply, cut short near the overall limit;
				// e.g. with 300 ms of the maximum left, the window is 300 ms.
				TimeSpan responseWindow = TimeSpan.FromMilliseconds(800.0);
				TimeSpan elapsed = CheckoutScaleCapturePolicy.MaximumDuration - timer.Elapsed;
				if (responseWindow > elapsed)
				{
					responseWindow = elapsed;
				}
				Stopwatch responseTimer = Stopwatch.StartNew();
				while (responseTimer.Elapsed < responseWindow)
				{
					cancellationToken.ThrowIfCancellationRequested();
					if (0 < port.BytesToRead)
					{
						accumulator.Append(port.ReadExisting());
						int framesSoFar = CheckoutScaleParser.CountDecimalFrames(accumulator.Response);
						// Listening stops early only when the reply is complete or holds at least
						// two decimal frames, parses to something other than Failed, and does not
						// hold exactly one decimal frame; otherwise polling continues every 25 ms
						// until the window ends.
						if ((accumulator.IsComplete || framesSoFar >= 2) && (CheckoutScaleParser.Parse(accumulator.Response, settings.WeightStartPosition).Kind != CheckoutScaleResponseKind.Failed && framesSoFar != 1))
						{
							break;
						}
					}
					Thread.Sleep(25);
				}
				// The last non-empty reply is kept so the timeout result can carry it as
				// RawResponse.
				if (accumulator.Response.Length > 0)
				{
					latestResponse = accumulator.Response;
				}
				CheckoutScaleReadResult parsed = null;
				// A reply cut off by the window is still parsed if the accumulator allows it or it
				// holds at least one decimal frame; an empty reply goes straight to the pause.
				if (accumulator.IsComplete || (accumulator.Response.Length > 0 && (accumulator.CanParseAtTimeout || CheckoutScaleParser.CountDecimalFrames(accumulator.Response) > 0)))
				{
					parsed = CheckoutScaleParser.Parse(accumulator.Response, settings.WeightStartPosition);
				}
				if (parsed != null)
				{
					CheckoutScaleCaptureObservation observation = capturePolicy.Observe(parsed);
					// A Failed parse is shown as still waiting, and a weight is reported only on
					// success.
					string waitingMessage = ((parsed.Kind == CheckoutScaleResponseKind.Failed) ? "Aguardando peso estável" : parsed.Error);
					CheckoutScaleResponseKind progressKind = ((parsed.Kind == CheckoutScaleResponseKind.Failed) ? CheckoutScaleResponseKind.Waiting : parsed.Kind);
					if (progress != null)
					{
						string message = (parsed.Success ? "Peso estabilizado" : waitingMessage);
						decimal? weight;
						if (!parsed.Success)
						{
							weight = null;
						}
						else
						{
							weight = parsed.Weight;
						}
						progress.Report(new CheckoutScaleProgress(progressKind, message, weight));
					}
					// The policy's result is returned only when it asks for no retry and the
					// overall limit has not passed.
					if (!observation.ShouldRetry && timer.Elapsed < CheckoutScaleCapturePolicy.MaximumDuration)
					{
						return observation.Result;
					}
				}
				TimeSpan remaining = CheckoutScaleCapturePolicy.MaximumDuration - timer.Elapsed;
				if (remaining > TimeSpan.Zero)
				{
					// Pauses up to 120 ms between requests, never past the overall limit.
					Thread.Sleep((remaining < TimeSpan.FromMilliseconds(120.0)) ? remaining : TimeSpan.FromMilliseconds(120.0));
				}
			}
			if (progress != null)
			{
				progress.Report(new CheckoutScaleProgress(CheckoutScaleResponseKind.Failed, "Falha ao pegar peso"));
			}
			// Once time runs out, a copy of the policy's timeout result is returned carrying the
			// latest raw reply.
			return capturePolicy.TimeoutResult with
			{
				RawResponse = latestResponse
			};
		}
	}
}
