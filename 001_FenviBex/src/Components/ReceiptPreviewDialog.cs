/*
 * Builds a modal receipt preview by hand on the render tree: a dimmed overlay holding a dialog
 * with a header, the receipt text and a footer with a note and two buttons. The overlay, the
 * header icon and the quiet footer button all share one wrapper around OnClose. The primary button
 * raises OnPrimary and is disabled while Busy. Its element reference is captured during rendering
 * so that, after the first render, a JavaScript call can focus it when FocusPrimary is set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FenviBex.Components;

/// <summary>Moldura visual compartilhada para pre-visualizacao de comprovantes termicos.</summary>
public class ReceiptPreviewDialog : ComponentBase
{
    /// <summary>
    /// Used only in OnAfterRenderAsync; the null-forgiving default relies on injection filling it
    /// before any render.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;

    [Parameter] public string Caption { get; set; } = "Comprovante";
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Subtitle { get; set; } = "";
    [Parameter] public string Text { get; set; } = "";
    [Parameter] public string Note { get; set; } = "A impressão usa a mesma impressora configurada para o cupom.";
    [Parameter] public string PrimaryLabel { get; set; } = "Imprimir";
    [Parameter] public bool Busy { get; set; }
    [Parameter] public bool FocusPrimary { get; set; }
    [Parameter] public EventCallback OnPrimary { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    private ElementReference PrimaryRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Built once per render and reused on three elements, so every close path raises the same
        // OnClose.
        var close = EventCallback.Factory.Create<MouseEventArgs>(this, OnClose);

        // fundo escurecido: clique fora fecha
        builder.OpenElement(0, "div");
        // Sequence numbers are fixed literals that rise in source order, so the diff can match
        // elements across renders; keep them unique when inserting markup.
        builder.AddAttribute(1, "class", "pdv-receipt-overlay");
        builder.AddAttribute(2, "onclick", close);

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "pdv-receipt-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        // Must stay equal to the id given to the h2 further down.
        builder.AddAttribute(7, "aria-labelledby", "pdv-receipt-title");
        // Stops clicks inside the dialog from bubbling to the overlay, so only a click on the
        // dimmed background closes it; the buttons inside still run their own handlers.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        // cabecalho
        builder.OpenElement(9, "header");
        builder.AddAttribute(10, "class", "pdv-receipt-appbar");

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "pdv-receipt-mark");
        builder.AddAttribute(13, "aria-hidden", "true");
        builder.AddContent(14, CfgIcons.Get("receipt"));
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n      ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "pdv-receipt-info");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "pdv-receipt-caption");
        builder.AddContent(20, Caption);
        builder.CloseElement();
        builder.OpenElement(21, "h2");
        builder.AddAttribute(22, "id", "pdv-receipt-title");
        builder.AddContent(23, Title);
        builder.CloseElement();
        // Sequence numbers 24 and 25 are reserved even when the paragraph is skipped, keeping
        // later numbers stable.
        if (!string.IsNullOrWhiteSpace(Subtitle))
        {
            builder.OpenElement(24, "p");
            builder.AddContent(25, Subtitle);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n      ");

        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "type", "button");
        builder.AddAttribute(29, "class", "pdv-receipt-icon-button");
        builder.AddAttribute(30, "title", "Fechar (Esc)");
        builder.AddAttribute(31, "aria-label", "Fechar");
        builder.AddAttribute(32, "onclick", close);
        builder.AddContent(33, CfgIcons.Get("close"));
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(34, "\n    ");

        // papel do comprovante
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "pdv-receipt-paper-area");
        // A pre element keeps the line breaks and column spacing of the thermal text unchanged.
        builder.OpenElement(37, "pre");
        builder.AddAttribute(38, "class", "pdv-receipt-paper");
        builder.AddContent(39, Text);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(40, "\n    ");

        // rodape com aviso e acoes
        builder.OpenElement(41, "footer");
        builder.AddAttribute(42, "class", "pdv-receipt-footer");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "pdv-receipt-note");
        builder.AddContent(45, CfgIcons.Get("info"));
        builder.OpenElement(46, "span");
        builder.AddContent(47, Note);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n      ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "pdv-receipt-actions");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "type", "button");
        builder.AddAttribute(53, "class", "pdv-receipt-btn quiet");
        builder.AddAttribute(54, "onclick", close);
        builder.AddMarkupContent(55, "<span>Fechar (Esc)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n        ");

        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "type", "button");
        builder.AddAttribute(59, "class", "pdv-receipt-btn primary");
        // A bool attribute value is omitted when false and rendered bare when true, so the button
        // is clickable only while not Busy.
        builder.AddAttribute(60, "disabled", Busy);
        builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrimary));
        // Refilled on every render; it only points at a live element once rendering has completed,
        // which is why focusing waits for OnAfterRenderAsync.
        builder.AddElementReferenceCapture(62, value => PrimaryRef = value);
        builder.AddContent(63, CfgIcons.Get("printer"));
        builder.OpenElement(64, "span");
        // While Busy the fixed text replaces PrimaryLabel, e.g. Busy true with PrimaryLabel
        // "Reimprimir" still shows "IMPRIMINDO…".
        builder.AddContent(65, Busy ? "IMPRIMINDO…" : PrimaryLabel);
        builder.CloseElement();
        builder.CloseElement();

        // Closes, in order, the actions div, the footer, the dialog section and the overlay div.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is attempted once; setting FocusPrimary after the first render has no effect.
        if (!firstRender || !FocusPrimary) return;
        // Any interop exception is discarded, so the dialog still shows with focus left where it
        // was.
        try { await JS.InvokeVoidAsync("pdv.focus", PrimaryRef, false); }
        catch { /* tela nova sem host interativo ainda */ }
    }
}
