/*
 * Renders a titled section and, after its first render, hands the script the section element and a
 * .NET reference to this component. Visibility and bounds the script reports through ReportBounds
 * go to the parent's Show or Hide callbacks. Disposal stops the script, releases the reference and
 * hides the host.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace FenviBex.Components;

// Aba cuja área é ocupada pela janela do host (WhatsApp, Zé Delivery, Retaguarda): informa a área à ponte da aba.
public class HostPane : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string Title { get; set; } = "";

    /// <summary>
    /// Receives x, y, width and height in the order ReportBounds gets them.
    /// </summary>
    [Parameter]
    public Action<double, double, double, double> Show { get; set; } = null!;

    [Parameter]
    public Action Hide { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// The capture fills this during rendering, so it is only usable after render, which is why
    /// registration happens in OnAfterRenderAsync.
    /// </summary>
    private ElementReference HostRef;
    private DotNetObjectReference<HostPane>? self;
    private bool disposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "pdv-whatsapp-pane");
        builder.AddAttribute(2, "aria-label", Title);
        builder.AddElementReferenceCapture(3, element => HostRef = element);
        builder.OpenElement(4, "strong");
        builder.AddContent(5, Title);
        builder.CloseElement();
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registers once; later renders reuse the existing reference.
        if (!firstRender)
        {
            return;
        }

        try
        {
            self = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("pdv.pane.start", HostRef, self);
        }
        catch (Exception ex)
        {
            // Logged, not rethrown; the reference may exist without a registered script.
            AppErrorLog.Write(ex, "Início da aba " + Title);
        }
    }

    [JSInvokable]
    public void ReportBounds(bool visible, double x, double y, double width, double height)
    {
        // Ignores reports that arrive after disposal began.
        if (disposed)
        {
            return;
        }

        if (visible)
        {
            Show(x, y, width, height);
            return;
        }

        Hide();
    }

    public async ValueTask DisposeAsync()
    {
        // Set before the awaited stop so reports arriving meanwhile are dropped.
        disposed = true;

        try
        {
            await JS.InvokeVoidAsync("pdv.pane.stop");
        }
        catch (Exception)
        {
            // O circuito Blazor pode já estar encerrado no fechamento.
        }

        self?.Dispose();
        // Still runs when stopping the script failed.
        Hide();
    }
}
