/*
 * Renders the sale-context toolbar as a Blazor component, building its markup by hand in
 * BuildRenderTree. When no sale type is chosen, it offers a counter sale or the table map.
 * Otherwise it shows a header and action buttons. For a table, which buttons appear depends on
 * Status. Every button goes through RenderActionButton, which forwards clicks to the parent's
 * EventCallback parameters, so the component holds no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

public class TableOperationBar : ComponentBase
{
    [Parameter]
    public SaleContextKind Context
    {
        get; set;
    }
    [Parameter]
    public TableStatus Status
    {
        get; set;
    }
    [Parameter]
    public string TableNumber { get; set; } = "";
    [Parameter]
    public bool TablesAvailable { get; set; }
    [Parameter]
    public bool ServiceChargeRemoved { get; set; }
    [Parameter]
    public bool HasItems { get; set; }
    [Parameter]
    public bool Busy { get; set; }
    [Parameter]
    public IReadOnlyList<TableAttendanceItem> Items { get; set; } = Array.Empty<TableAttendanceItem>();
    [Parameter]
    public EventCallback OnCounter { get; set; }
    [Parameter]
    public EventCallback OnOpenMap { get; set; }
    [Parameter]
    public EventCallback OnSave { get; set; }
    [Parameter]
    public EventCallback OnConference { get; set; }
    [Parameter]
    public EventCallback OnReopen { get; set; }
    [Parameter]
    public EventCallback OnToggleCharge { get; set; }
    [Parameter]
    public EventCallback OnCancelTable { get; set; }
    [Parameter]
    public EventCallback OnClear { get; set; }

    /// <summary>
    /// Each sequence number is tied to one fixed position in this method. The "no context" branch
    /// uses 3–9 and the other branch uses 10–22, so the diff never matches elements across branches
    /// when Context changes.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "table-operation-bar");
        builder.AddAttribute(2, "aria-label", "Operações de mesa");

        if (Context == SaleContextKind.None)
        {
            builder.AddMarkupContent(3, "<strong>Escolha o tipo da venda antes de lançar produtos</strong>\n    ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "table-operation-actions");
            // Passing null for disabled leaves out the attribute, so the counter button can always
            // be clicked.
            RenderActionButton(builder, 6, "neutral", null, OnCounter, "▤", "Venda balcão", "Venda direta");
            builder.AddMarkupContent(7, "\n      ");
            // The map button is disabled when TablesAvailable is false; the note below then
            // explains that counter sales still work.
            RenderActionButton(builder, 8, "primary", !TablesAvailable, OnOpenMap, "▦", "Selecionar mesa", "Abrir mapa");
            builder.CloseElement();

            if (!TablesAvailable)
            {
                builder.AddMarkupContent(9, "<small>Mesas indisponíveis; a venda balcão continua funcionando.</small>");
            }
        }
        else
        {
            bool isTable = Context == SaleContextKind.Table;

            builder.OpenElement(10, "strong");
            // Any context other than Counter is labelled as a table, e.g. Table with TableNumber
            // "12" gives "MESA 12".
            builder.AddContent(11, Context == SaleContextKind.Counter ? "VENDA BALCÃO" : "MESA " + TableNumber);
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n    ");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "table-operation-actions");

            if (isTable)
            {
                // Occupied shows save and conference, and InConference shows only reopen. Any
                // other status shows neither, but the service-charge and cancel buttons below are
                // still rendered for every table.
                if (Status == TableStatus.Occupied)
                {
                    RenderActionButton(builder, 15, "success", Busy, OnSave, "✓", "Enviar para mesa", "Salvar consumo");
                    builder.AddMarkupContent(16, "\n          ");
                    RenderActionButton(builder, 17, "info", Busy, OnConference, "▤", "Conferência", "Imprimir parcial");
                }
                else if (Status == TableStatus.InConference)
                {
                    RenderActionButton(builder, 18, "success", Busy, OnReopen, "↻", "Reabrir mesa", "Liberar lançamentos");
                }

                // The title shows the action that a click would perform: "Restaurar taxa" when the
                // charge is removed, otherwise "Remover taxa".
                RenderActionButton(builder, 19, "warning", Busy, OnToggleCharge, "%",
                    ServiceChargeRemoved ? "Restaurar taxa" : "Remover taxa", "Taxa de serviço");
                builder.AddMarkupContent(20, "\n        ");
                RenderActionButton(builder, 21, "danger", Busy, OnCancelTable, "×", "Cancelar mesa", "Preservar histórico");
            }

            // Rendered for both counter and table contexts; only the labels change, based on
            // isTable.
            RenderActionButton(builder, 22, "neutral", Busy, OnClear, "↩",
                isTable ? "Limpar Tela" : "Trocar operação",
                isTable ? "Preservar a mesa" : "Voltar à escolha");

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string variant, bool? disabled,
        EventCallback callback, string symbol, string title, string caption)
    {
        // The region gives this button its own sequence space, so the inner numbers 0–11 can be
        // reused on every call. The caller's sequence number tells the buttons apart.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "table-operation-button " + variant);
        // With null the attribute is omitted; with false it is added but leaves the button
        // enabled.
        if (disabled.HasValue)
        {
            builder.AddAttribute(3, "disabled", disabled.Value);
        }
        // Wraps the parent's callback as a MouseEventArgs handler owned by this component, so a
        // click invokes it.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, callback));

        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "table-operation-symbol");
        builder.AddContent(7, symbol);
        builder.CloseElement();

        builder.OpenElement(8, "strong");
        builder.AddContent(9, title);
        builder.CloseElement();

        builder.OpenElement(10, "small");
        builder.AddContent(11, caption);
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }
}
