/*
 * Shows a modal that lists every free table other than SourceTableId, each as a button that passes
 * that table's number to OnConfirm. Nothing is rendered while Visible is false. Clicking the
 * backdrop, the close button or Cancel raises OnCancel.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

public class TableTransferDialog : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public IReadOnlyList<TableSummary> Tables { get; set; } = Array.Empty<TableSummary>();
    [Parameter] public bool Busy { get; set; }
    [Parameter] public long SourceTableId { get; set; }
    [Parameter] public EventCallback<string> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Numeric table numbers sort first by value; non-numeric ones map to long.MaxValue and then
    /// sort by text, so "10", "2", "A" come out as "2", "10", "A". The list is rebuilt on every
    /// read.
    /// </summary>
    private IReadOnlyList<TableSummary> FreeTables => Tables
        .Where(table => table.Status == TableStatus.Free && table.TableId != SourceTableId)
        .OrderBy(table => long.TryParse(table.Number, out var number) ? number : long.MaxValue)
        .ThenBy(table => table.Number)
        .ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal show table-transfer-overlay");
        // A click on the backdrop itself cancels the dialog.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "modal-card table-transfer-dialog");
        // Stops clicks inside the card from bubbling up to the backdrop handler, which would
        // otherwise cancel on every click in the dialog.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "header");
        builder.AddMarkupContent(7, "<div><h3>Transferir mesa</h3><p>Selecione uma mesa livre de qualquer setor.</p></div>");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "aria-label", "Fechar");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddMarkupContent(12, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(13, "\n      ");

        // Reads the property once so the filtering and sorting are not repeated for the empty
        // check below.
        var freeTables = FreeTables;

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "table-transfer-grid");
        foreach (var table in freeTables)
        {
            builder.OpenElement(16, "button");
            builder.AddAttribute(17, "type", "button");
            // While Busy is true, every table button is disabled, so a second confirm cannot start
            // during a pending one.
            builder.AddAttribute(18, "disabled", Busy);
            // The lambda captures the loop's own table, so each button reports its own number.
            builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnConfirm.InvokeAsync(table.Number)));
            builder.OpenElement(20, "strong");
            builder.AddContent(21, "Mesa ");
            builder.AddContent(22, table.Number);
            builder.CloseElement();
            builder.OpenElement(23, "small");
            builder.AddContent(24, table.Sector);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // The grid element is still emitted when empty, and this message follows it.
        if (freeTables.Count == 0)
        {
            builder.AddMarkupContent(25, "<p class=\"table-transfer-empty\">Nenhuma mesa livre disponível.</p>");
        }

        builder.OpenElement(26, "footer");
        builder.OpenElement(27, "button");
        builder.AddAttribute(28, "class", "btn-light");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(31, "Cancelar");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
