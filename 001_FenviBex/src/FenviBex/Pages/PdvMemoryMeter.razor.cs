/*
 * Shows memory use in a small span that is refreshed every five seconds from the injected meter.
 * OnInitialized starts a background loop tied to a cancellation source, and Dispose cancels that
 * source to stop it. Each tick rewrites Text and Tooltip and then re-renders. When the browser was
 * measured, the total is split into host and browser figures; otherwise only the host process is
 * shown.
 */
namespace FenviBex.Components;

using Microsoft.AspNetCore.Components;

public class PdvMemoryMeter : ComponentBase, IDisposable
{
    private string Text = "Memória …";
    private string Tooltip = "Memória usada pelo PDV e pelo navegador interno.";
    private CancellationTokenSource? cancellation;

    [Inject] private MemoryMeter Meter { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "pdv-memory-meter");
        __builder.AddAttribute(2, "title", Tooltip);
        __builder.AddContent(3, Text);
        __builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        cancellation = new CancellationTokenSource();
        // The loop is started without awaiting so initialization returns at once; it runs until
        // Dispose cancels the token.
        _ = LoopAsync(cancellation.Token);
    }

    private async Task LoopAsync(CancellationToken token)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            // The first tick comes only after five seconds, so the placeholder text stays until
            // then.
            while (await timer.WaitForNextTickAsync(token))
            {
                await RefreshAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // O componente foi desmontado; nada a exibir.
        }
        catch (Exception ex)
        {
            // Any other failure is logged and ends the loop, so the meter stops updating until the
            // component is created again.
            AppErrorLog.Write(ex, "Medidor de memória");
        }
    }

    private async Task RefreshAsync()
    {
        MemorySample sample = await Meter.SampleAsync();
        if (sample.BrowserMeasured)
        {
            Text = $"Memória {Mb(sample.TotalBytes)}";
            Tooltip = $"PDV: {Mb(sample.HostBytes)} · Navegador interno (telas e WhatsApp): {Mb(sample.BrowserBytes)}";
        }
        else
        {
            Text = $"Memória {Mb(sample.HostBytes)} (só o PDV)";
            Tooltip = "Não foi possível medir o navegador interno; o valor mostra apenas o processo do PDV.";
        }

        // The loop resumes outside the renderer's context, so the re-render must be marshalled
        // through InvokeAsync.
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Divides by 1,048,576 and rounds with no decimals using the current culture, e.g. 157,286,400
    /// bytes becomes "150 MB".
    /// </summary>
    private static string Mb(long bytes) => $"{bytes / 1_048_576.0:N0} MB";

    public void Dispose()
    {
        cancellation?.Cancel();
        cancellation?.Dispose();
    }
}
