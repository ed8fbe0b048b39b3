using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace FenviBex.Components;

public class RetaguardaPane : ComponentBase, IAsyncDisposable
{
    [Inject]
    private RetaguardaHostBridge Bridge { get; set; } = null!;

    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    private ElementReference HostRef;
    private DotNetObjectReference<RetaguardaPane>? self;
    private bool disposed;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        __builder.AddAttribute(1, "class", "pdv-whatsapp-pane");
        __builder.AddAttribute(2, "aria-label", "Retaguarda Online");
        __builder.AddElementReferenceCapture(3, __value => HostRef = __value);
        __builder.AddMarkupContent(4, "<strong>Retaguarda Online</strong>\n  ");
        __builder.AddMarkupContent(5, "<small>A retaguarda volta quando a janela aberta no PDV for fechada.</small>");
        __builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        try
        {
            self = DotNetObjectReference.Create(this);
            await JS.InvokeVoidAsync("pdv.retaguarda.start", HostRef, self);
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Início da aba Retaguarda Online");
        }
    }

    [JSInvokable]
    public void ReportBounds(bool visible, double x, double y, double width, double height)
    {
        if (disposed)
        {
            return;
        }

        if (visible)
        {
            Bridge.Show(x, y, width, height);
            return;
        }

        Bridge.Hide();
    }

    public async ValueTask DisposeAsync()
    {
        disposed = true;

        try
        {
            await JS.InvokeVoidAsync("pdv.retaguarda.stop");
        }
        catch (Exception)
        {
            // O circuito Blazor pode já estar encerrado no fechamento.
        }

        self?.Dispose();
        Bridge.Hide();
    }
}
