/*
 * Shows a modal listing sales paired with their NF-e/NFC-e documents, filtered by a status tab,
 * fiscal model, payment method and sale date, with per-row fiscal actions and batch transmission.
 * Sales and Documents are joined in BuildRows, narrowed by the Matches* predicates, and drawn by
 * RenderRow, where RenderMainActions picks buttons from the document status and rejection code.
 * The component does no fiscal work itself: every action ends in a parent EventCallback, and many
 * go through a confirmation step held in PendingAction, ConfirmationSale and ConfirmationDocument.
 * Batch selection is a set of keys (sale ids, or document ids in the rejection tab), capped at
 * BatchLimit. SelectionVersion is bumped whenever that set changes outside the user's own click,
 * so the checkboxes are rebuilt to match it.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Fiscal;
using FenviBex.Models;

namespace FenviBex.Components;

/// <summary>
/// The tree is built in code instead of Razor markup, so every sequence number is a literal, and
/// each Render* helper opens its own region so its numbering starts at 0 without clashing with the
/// caller's.
/// </summary>
public class FiscalSalesPanel : ComponentBase
{
    /// <summary>
    /// Rows are built by matching Documents to Sales on SaleId. The empty-array defaults let the
    /// computed LINQ properties run before the parent assigns a list.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<SaleSnapshot> Sales { get; set; } = Array.Empty<SaleSnapshot>();
    [Parameter, EditorRequired] public IReadOnlyList<FiscalDocument> Documents { get; set; } = Array.Empty<FiscalDocument>();
    /// <summary>
    /// The series and number pairs are shown in the filter bar and fill the confirmation dialog
    /// when a sale has no document yet. The ReissueNext texts always use the NFC-e pair.
    /// </summary>
    [Parameter] public int CurrentNfceSeries { get; set; }
    [Parameter] public int CurrentNfeSeries { get; set; }
    [Parameter] public int CurrentNfceNumber { get; set; }
    [Parameter] public int CurrentNfeNumber { get; set; }
    /// <summary>
    /// Drawn above the list only when it holds something other than whitespace.
    /// </summary>
    [Parameter] public string Message { get; set; } = "";
    /// <summary>
    /// While true, RenderButton disables every button that keeps lockWhileBusy, and the confirm and
    /// cancel handlers return at once, so a second action cannot start before the parent clears the
    /// flag.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Hides only the aggregate totals (totalizer, batch bar, batch dialog). Per-row totals and the
    /// single-action dialog still show amounts.
    /// </summary>
    [Parameter] public bool ShowTotals { get; set; }
    /// <summary>
    /// OnTransmit receives a sale id, for a first or repeated normal emission. OnTransmitDocument
    /// receives a document id and is used only to resend a contingency document.
    /// </summary>
    [Parameter] public EventCallback<string> OnTransmit { get; set; }
    [Parameter] public EventCallback<string> OnTransmitDocument { get; set; }
    /// <summary>
    /// Called without confirmation for rejections whose code is neither 539 nor 613.
    /// </summary>
    [Parameter] public EventCallback<string> OnCorrect { get; set; }
    [Parameter] public EventCallback<string> OnReissueNext { get; set; }
    /// <summary>
    /// Called straight from the row's Consultar button, with no confirmation dialog.
    /// </summary>
    [Parameter] public EventCallback<string> OnQuery { get; set; }
    /// <summary>
    /// Receives ActionTarget, so the parent gets either a document id or "sale:" followed by the
    /// sale id.
    /// </summary>
    [Parameter] public EventCallback<string> OnCancel { get; set; }
    [Parameter] public EventCallback<string> OnVoid { get; set; }
    [Parameter] public EventCallback<string> OnArchive { get; set; }
    /// <summary>
    /// OnProcessPending is wired directly to the footer button with no confirmation. OnVoidPending
    /// runs only after RenderVoidPendingConfirmation is accepted.
    /// </summary>
    [Parameter] public EventCallback OnProcessPending { get; set; }
    [Parameter] public EventCallback OnVoidPending { get; set; }
    /// <summary>
    /// Preview, print and WhatsApp receive ActionTarget, so they also work for sales with no
    /// document. E-mail gets a document id and is offered only for authorized documents.
    /// </summary>
    [Parameter] public EventCallback<string> OnPreview { get; set; }
    [Parameter] public EventCallback<string> OnPrint { get; set; }
    [Parameter] public EventCallback<string> OnEmail { get; set; }
    /// <summary>
    /// Receives the sale id. The button appears only when some item of a non-cancelled sale carries
    /// exchange codes.
    /// </summary>
    [Parameter] public EventCallback<string> OnExchangeCoupons { get; set; }
    [Parameter] public EventCallback<string> OnWhatsApp { get; set; }
    [Parameter] public bool ShowWhatsApp { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Optional override for the NF-e/NFC-e decision. When it is absent or returns null,
    /// TransmissionTypeOf falls back to FiscalDocumentSelectionPolicy.
    /// </summary>
    [Parameter] public Func<SaleSnapshot, string> TransmissionType { get; set; }
    /// <summary>
    /// The component does not change the model itself. The switch shows whatever TransmissionTypeOf
    /// returns on the next render after the parent handles the sale id.
    /// </summary>
    [Parameter] public EventCallback<string> OnToggleNfe { get; set; }
    /// <summary>
    /// The link-customer button is rendered only when a handler is attached, so leaving this unset
    /// hides it.
    /// </summary>
    [Parameter] public EventCallback<string> OnLinkCustomer { get; set; }

    /// <summary>
    /// Shared CSS class sets. DangerButton keeps the light style and adds a danger modifier.
    /// </summary>
    private const string BrandButton = "btn-brand fiscal-btn-compact";
    private const string LightButton = "btn-light fiscal-btn-compact";
    private const string DangerButton = "btn-light fiscal-btn-compact fiscal-btn-danger";

    /// <summary>
    /// Clicking the outer "modal show" div closes the panel, and the inner section stops click
    /// propagation, so only clicks outside the card reach OnClose. The dialogs are placed after the
    /// footer inside the card, and their flags are independent, so more than one can be in the tree
    /// at once.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal show");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "modal-card fiscal-sales-panel");
        builder.AddEventStopPropagationAttribute(5, "onclick", true);
        RenderHeader(builder, 6);
        RenderFilters(builder, 7);
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(8, "p");
            builder.AddAttribute(9, "class", "fiscal-sales-message");
            builder.AddContent(10, Message);
            builder.CloseElement();
        }
        // SelectableRows rebuilds FilteredRows, so the bar appears only when the current tab and
        // filters leave at least one row that can be batched.
        if (SelectableRows.Count > 0) RenderBatchBar(builder, 11);
        // FilteredRows is recomputed on every access. Keeping it in a local makes the empty check
        // and the loop use the same list.
        var rows = FilteredRows;
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "fiscal-sales-list");
        if (rows.Count == 0)
            builder.AddMarkupContent(14, "<p class=\"fiscal-sales-empty\">Nenhuma venda neste filtro.</p>");
        // Every row uses sequence 15, but RenderRow opens a region for each one, so the rows'
        // inner sequence numbers never collide.
        foreach (var row in rows) RenderRow(builder, 15, row);
        builder.CloseElement();
        RenderFooter(builder, 16);
        // A non-null ConfirmationSale is what shows the single-action dialog; PendingAction only
        // chooses its texts.
        if (ConfirmationSale is not null) RenderConfirmation(builder, 17);
        // The batch dialog also needs a non-empty selection, so it stays hidden if the selection
        // empties while ConfirmBatch is still true.
        if (ConfirmBatch && SelectedRows.Count > 0) RenderBatchConfirmation(builder, 18);
        if (ConfirmVoidPending) RenderVoidPendingConfirmation(builder, 19);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the title block, the contextual help button and a close button wired to the same
    /// OnClose as the backdrop.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "header");
        builder.AddAttribute(1, "class", "modal-top fiscal-head");
        builder.AddMarkupContent(2, "<span class=\"fiscal-head-mark\" aria-hidden=\"true\">NF</span>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fiscal-head-info");
        builder.AddMarkupContent(5, "<small>PDVControl Plus</small>");
        builder.OpenElement(6, "h3");
        builder.AddContent(7, "Emissão fiscal das vendas");
        builder.OpenComponent<PdvHelpButton>(8);
        builder.AddComponentParameter(9, "Topic", "fiscal");
        builder.AddComponentParameter(10, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(11, "<p>Emita, acompanhe e resolva NF-e e NFC-e usando os dados gravados neste PDV.</p>");
        builder.CloseElement();
        builder.OpenElement(12, "button");
        builder.AddAttribute(13, "class", "close fiscal-icon-only");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "title", "Fechar");
        builder.AddAttribute(16, "aria-label", "Fechar");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(18, Icon("close"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the status tabs, the model and payment selects, the date range, the current series
    /// and the totalizer. Each control writes a private field, and FilteredRows reads those fields
    /// on the next render.
    /// </summary>
    private void RenderFilters(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fiscal-sales-filter");
        builder.AddAttribute(2, "role", "group");
        builder.AddAttribute(3, "aria-label", "Filtrar documentos fiscais");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "fiscal-sales-filter-tabs");
        // The tab order follows the Filters array, and the active class is matched by id.
        foreach (var (id, name) in Filters)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "class", Filter == id ? "active" : "");
            // A foreach variable is new on each pass, so each lambda captures its own tab id.
            // Changing tabs also resets the batch selection.
            builder.AddAttribute(9, "onclick", Click(() => ChangeFilter(id)));
            builder.AddContent(10, name);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "fiscal-sales-filter-controls");

        builder.OpenElement(13, "label");
        builder.AddAttribute(14, "class", "fiscal-sales-payment-filter");
        builder.AddMarkupContent(15, "<span>Modelo</span>");
        builder.OpenElement(16, "select");
        builder.AddAttribute(17, "aria-label", "Modelo fiscal");
        // An empty value means no model filter; "nfe" and "nfce" are compared in MatchesModel with
        // the document type, or with the sale type when there is no document.
        builder.AddAttribute(18, "value", BindConverter.FormatValue(ModelFilter));
        builder.AddAttribute(19, "onchange", EventCallback.Factory.CreateBinder(this, value => ModelFilter = value, ModelFilter));
        // Marks this onchange handler as the one that updates "value", the same pairing that @bind
        // produces, so the renderer keeps the element's value and the field in step.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(20, "option");
        builder.AddAttribute(21, "value", "");
        builder.AddContent(22, "Todos");
        builder.CloseElement();
        builder.OpenElement(23, "option");
        builder.AddAttribute(24, "value", "nfe");
        builder.AddContent(25, "NF-e (55)");
        builder.CloseElement();
        builder.OpenElement(26, "option");
        builder.AddAttribute(27, "value", "nfce");
        builder.AddContent(28, "NFC-e (65)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "class", "fiscal-sales-payment-filter");
        builder.AddMarkupContent(31, "<span>Forma de pagamento</span>");
        builder.OpenElement(32, "select");
        builder.AddAttribute(33, "aria-label", "Forma de pagamento");
        // PaymentFilter holds the payment MethodId as text, since option values come from the int
        // Id and MatchesPayment compares with MethodId.ToString().
        builder.AddAttribute(34, "value", BindConverter.FormatValue(PaymentFilter));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, value => PaymentFilter = value, PaymentFilter));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(36, "option");
        builder.AddAttribute(37, "value", "");
        builder.AddContent(38, "Todas");
        builder.CloseElement();
        // Options come from every sale passed in, not only the visible ones, so a method stays
        // selectable after the list is narrowed.
        foreach (var option in PaymentOptions)
        {
            builder.OpenElement(39, "option");
            builder.AddAttribute(40, "value", option.Id);
            builder.AddContent(41, option.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "fiscal-sales-date-filter");
        builder.AddAttribute(44, "role", "group");
        builder.AddAttribute(45, "aria-label", "Filtrar vendas por período");
        builder.OpenElement(46, "label");
        builder.AddMarkupContent(47, "<span>De</span>");
        builder.OpenElement(48, "input");
        builder.AddAttribute(49, "type", "date");
        // The max on the start input and the min on the end input keep the browser's picker from
        // choosing a start after the end. If the fields still end up crossed, MatchesDate simply
        // matches no sale.
        builder.AddAttribute(50, "max", EndDate.ToString("yyyy-MM-dd"));
        builder.AddAttribute(51, "aria-label", "Data inicial");
        builder.AddAttribute(52, "value", BindConverter.FormatValue(StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The binder parses with the invariant "yyyy-MM-dd" format, which is the value format of
        // an HTML date input, so the parse does not depend on the server culture.
        builder.AddAttribute(53, "onchange", EventCallback.Factory.CreateBinder(this, value => StartDate = value, StartDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(54, "label");
        builder.AddMarkupContent(55, "<span>Até</span>");
        builder.OpenElement(56, "input");
        builder.AddAttribute(57, "type", "date");
        builder.AddAttribute(58, "min", StartDate.ToString("yyyy-MM-dd"));
        builder.AddAttribute(59, "aria-label", "Data final");
        builder.AddAttribute(60, "value", BindConverter.FormatValue(EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(61, "onchange", EventCallback.Factory.CreateBinder(this, value => EndDate = value, EndDate, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(62, "span");
        builder.AddAttribute(63, "class", "fiscal-sales-series");
        builder.AddAttribute(64, "title", "O período considera a data da venda. O processamento fiscal pode ocorrer em outra data devido à contingência ou ao processamento posterior.");
        builder.AddMarkupContent(65, "Séries: ");
        builder.OpenElement(66, "strong");
        // Only the series are shown here; the next numbers appear in the confirmation dialog.
        builder.AddContent(67, $"NF-e {CurrentNfeSeries} · NFC-e {CurrentNfceSeries}");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(68, "section");
        builder.AddAttribute(69, "class", "fiscal-sales-totalizer");
        builder.AddAttribute(70, "aria-live", "polite");
        builder.OpenElement(71, "div");
        builder.OpenElement(72, "span");
        builder.AddContent(73, ActiveFilterName);
        builder.CloseElement();
        builder.OpenElement(74, "small");
        // Counts distinct sales, not rows. A sale shown once for a rejected normal attempt and
        // once for its contingency counts as 1 venda.
        builder.AddContent(75, $"{FilteredSaleCount} {(FilteredSaleCount == 1 ? "venda" : "vendas")}");
        builder.CloseElement();
        builder.CloseElement();
        if (ShowTotals)
        {
            builder.OpenElement(76, "div");
            builder.AddMarkupContent(77, "<small>Total das vendas</small>");
            builder.OpenElement(78, "strong");
            // Sums each distinct sale's total once, in the current culture's currency format.
            builder.AddContent(79, FilteredSalesTotal.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Shows the select-all checkbox, the selection count against BatchLimit, the optional selected
    /// total and any limit warning.
    /// </summary>
    private void RenderBatchBar(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fiscal-batch-bar");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "fiscal-batch-all");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        // AllSelected is true once the selection reaches the smaller of BatchLimit and the number
        // of distinct selectable keys.
        builder.AddAttribute(6, "checked", AllSelected);
        builder.AddAttribute(7, "disabled", Busy);
        // A checkbox change carries a bool in Value; the "is true" pattern treats a missing value
        // as unchecked.
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleAll(e.Value is true)));
        // The browser toggles a checkbox before the handler runs. If the handler keeps the same
        // state, the diff sees no change in "checked" and leaves the DOM alone. Tying the key to
        // SelectionVersion rebuilds the element after every reset, so it shows the real state.
        builder.SetKey("all-" + SelectionVersion);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddContent(10, $"Selecionar tudo (até {BatchLimit})");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "fiscal-batch-count");
        builder.AddContent(13, $"{SelectedRows.Count} de {BatchLimit} selecionadas");
        builder.CloseElement();
        if (ShowTotals)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "fiscal-batch-total");
            builder.AddAttribute(16, "aria-live", "polite");
            builder.AddContent(17, "Total selecionado ");
            builder.OpenElement(18, "strong");
            builder.AddContent(19, SelectedTotal.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        // BatchWarning is set only by ToggleSelection and ToggleAll and cleared on the next
        // selection change or tab switch.
        if (BatchWarning.Length > 0)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "fiscal-batch-warning");
            builder.AddAttribute(22, "role", "alert");
            builder.AddContent(23, BatchWarning);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws one sale and document pair: an optional selection checkbox, the description, the
    /// status with error or protocol, then the tool and main action buttons. A sale with no
    /// matching document arrives with a null Document.
    /// </summary>
    private void RenderRow(RenderTreeBuilder builder, int sequence, Row row)
    {
        var sale = row.Sale;
        var document = row.Document;
        // ReplacementFor returns null for a null document. Its result is used only for the 539 and
        // 613 branches of RenderMainActions.
        var replacement = ReplacementFor(document);
        var selectable = IsSelectable(row);
        // The key is the document id in the rejection tab and the sale id otherwise. It must be
        // the same one ToggleSelection stores and SelectedRows looks up.
        var key = SelectionKey(row);
        // A cancelled sale loses its checkbox-related actions and main actions whatever its
        // document status, and shows only the tools and a cancelled label.
        var cancelled = sale.Status == "cancelada";

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "fiscal-sale-row " + (selectable ? "is-selectable" : "") + " "
            + (selectable && SelectedIds.Contains(key) ? "is-selected" : ""));
        if (selectable)
        {
            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "fiscal-sale-check");
            // The tooltip follows the current tab, because the same checkbox means retransmitting
            // a contingency in the rejection tab and a first emission elsewhere.
            builder.AddAttribute(4, "title", RetransmitMode ? "Selecionar para validar e retransmitir em lote" : "Selecionar para transmitir em lote");
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "type", "checkbox");
            builder.AddAttribute(7, "checked", SelectedIds.Contains(key));
            builder.AddAttribute(8, "disabled", Busy);
            builder.AddAttribute(9, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSelection(key, e.Value is true)));
            builder.AddAttribute(10, "aria-label", $"Selecionar venda {sale.SaleNumber:000000}");
            // Same reason as the select-all key: a changed SelectionVersion makes each row
            // checkbox a new element, so a refused click does not stay checked.
            builder.SetKey(key + "-" + SelectionVersion);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "fiscal-sale-main");
        builder.OpenElement(13, "strong");
        // Sale numbers are padded to six digits, so sale 42 shows as "Venda #000042".
        builder.AddContent(14, $"{DocumentRole(document)} · {DocumentLabel(sale, document)} · Venda #{sale.SaleNumber:000000}");
        builder.CloseElement();
        builder.OpenElement(15, "span");
        // A sale without a customer is labelled as an unidentified final consumer.
        builder.AddContent(16, $"{sale.Date:dd/MM/yyyy HH:mm} · {sale.Customer?.Name ?? "Consumidor final"}");
        // Customer linking is offered only for a non-fiscal sale that has no document and is not
        // cancelled.
        if (document is null && sale.DocumentType == "nao_fiscal" && !cancelled && OnLinkCustomer.HasDelegate)
        {
            RenderButton(builder, 17, "fiscal-link-customer", "user",
                sale.Customer is null ? "Vincular cliente" : "Trocar cliente",
                Click(() => OnLinkCustomer.InvokeAsync(sale.Id)), "Identificar o cliente desta venda (F4)");
        }
        builder.CloseElement();
        builder.OpenElement(18, "small");
        // Lists each payment as its name and amount joined by " + ", for example two payments give
        // "A 10,00 + B 5,00" in the culture's currency format.
        builder.AddContent(19, string.Join(" + ", sale.Payments.Select(x => x.Name + " " + x.Amount.ToString("C2"))));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "fiscal-sale-status");
        builder.OpenElement(22, "strong");
        builder.AddContent(23, sale.Total.ToString("C2"));
        builder.CloseElement();
        builder.OpenElement(24, "span");
        // The CSS modifier is "status-cancelada" for cancelled sales, the raw document status
        // otherwise, or "status-nao_transmitida" without a document.
        builder.AddAttribute(25, "class", "status-" + (cancelled ? "cancelada" : document?.Status ?? "nao_transmitida"));
        builder.AddContent(26, cancelled ? "Venda cancelada" : StatusName(document));
        builder.CloseElement();
        // The same code-plus-message text is used as content and tooltip, so a truncated message
        // can still be read on hover.
        if (document is not null && !string.IsNullOrWhiteSpace(document.ErrorMessage))
        {
            builder.OpenElement(27, "small");
            builder.AddAttribute(28, "class", "fiscal-sale-error");
            builder.AddAttribute(29, "title", ErrorText(document));
            builder.AddContent(30, ErrorText(document));
            builder.CloseElement();
        }
        // The protocol line appears only for authorized documents that actually carry a protocol.
        if (document?.Status == "autorizada" && !string.IsNullOrWhiteSpace(document.Protocol))
        {
            builder.OpenElement(31, "small");
            builder.AddAttribute(32, "class", "fiscal-sale-protocol");
            builder.AddContent(33, "Protocolo " + document.Protocol);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "fiscal-sale-action");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "fiscal-sale-action-tools");
        // WhatsApp is offered only while the feature flag is on and the sale is not cancelled, for
        // sales without a document, authorized documents, or contingency documents in any status.
        if (ShowWhatsApp && !cancelled
            && (document is null || document.Status == "autorizada" || document.EmissionMode == "contingencia"))
        {
            RenderButton(builder, 38, "btn-light fiscal-btn-compact fiscal-btn-whatsapp", "whatsapp", "WhatsApp",
                Click(() => OnWhatsApp.InvokeAsync(ActionTarget(sale, document))), "Anexar o PDF na conversa aberta do WhatsApp");
        }
        // Preview and print are always present, even for cancelled sales, and receive the document
        // id or the "sale:" target.
        RenderButton(builder, 39, LightButton, "eye", "Exibir",
            Click(() => OnPreview.InvokeAsync(ActionTarget(sale, document))), "Exibir documento");
        RenderButton(builder, 40, LightButton, "printer", "Imprimir",
            Click(() => OnPrint.InvokeAsync(ActionTarget(sale, document))), "Imprimir documento");
        // Only an authorized document can be e-mailed, and the callback gets its id directly, with
        // no confirmation.
        if (document?.Status == "autorizada")
        {
            RenderButton(builder, 41, LightButton, "mail", "E-mail",
                Click(() => OnEmail.InvokeAsync(document.Id)), "Enviar documento por e-mail");
        }
        if (!cancelled && sale.Items.Any(x => x.ExchangeCodes.Count > 0))
        {
            RenderButton(builder, 42, LightButton, "printer", "Cupom de troca",
                Click(() => OnExchangeCoupons.InvokeAsync(sale.Id)), "Reimprimir os cupons de troca da venda");
        }
        builder.CloseElement();
        // A cancelled sale gets a fixed label instead of the main actions, the archive button and
        // the series and number line.
        if (cancelled)
        {
            builder.AddMarkupContent(43, "<small class=\"fiscal-sale-cancelled\">Venda cancelada</small>");
        }
        else
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "fiscal-sale-action-tools fiscal-sale-action-main");
            RenderMainActions(builder, 46, sale, document, replacement);
            // Archiving is a local action offered only for the statuses in CanArchive, and it goes
            // through the confirmation dialog.
            if (document is not null && CanArchive(document))
            {
                RenderButton(builder, 47, LightButton, "archive", "Arquivar",
                    Click(() => Request(ActionKind.Archive, sale, document)), "Arquivar somente esta pendência local");
            }
            builder.CloseElement();
            if (document is not null)
            {
                builder.OpenElement(48, "small");
                builder.AddContent(49, DocumentIdentity(document));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Picks the main buttons from the document status. Most of them call Request, so the real
    /// callback runs only after confirmation; Corrigir for ordinary rejections and Consultar call
    /// the parent at once. Statuses not listed here, such as "cancelada", "arquivada" or
    /// "numero_utilizado_outra_chave", get no main button.
    /// </summary>
    private void RenderMainActions(RenderTreeBuilder builder, int sequence, SaleSnapshot sale, FiscalDocument document, FiscalDocument replacement)
    {
        builder.OpenRegion(sequence);
        // The NFC-e/NF-e switch appears only for a non-fiscal sale not yet emitted, and its state
        // comes from TransmissionTypeOf so it always agrees with the model used for transmission.
        if (document is null && sale.DocumentType == "nao_fiscal")
        {
            var isNfe = TransmissionTypeOf(sale) == "nfe";
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", "customer-doc-switch fiscal-doc-switch " + (isNfe ? "is-nfe" : ""));
            builder.AddAttribute(2, "type", "button");
            builder.AddAttribute(3, "role", "switch");
            builder.AddAttribute(4, "aria-checked", isNfe ? "true" : "false");
            builder.AddAttribute(5, "disabled", Busy);
            builder.AddAttribute(6, "aria-label", $"Documento da venda {sale.SaleNumber:000000}: NFC-e ou NF-e");
            builder.AddAttribute(7, "title", "Modelo da nota a transmitir. NF-e exige cliente com CNPJ.");
            builder.AddAttribute(8, "onclick", Click(() => OnToggleNfe.InvokeAsync(sale.Id)));
            builder.AddMarkupContent(9, "<span class=\"customer-doc-opt\">NFC-e</span>"
                + "<span class=\"customer-doc-track\" aria-hidden=\"true\"><span class=\"customer-doc-knob\"></span></span>"
                + "<span class=\"customer-doc-opt\">NF-e</span>");
            builder.CloseElement();
        }

        // With no document, Transmitir makes ConfirmAction call OnTransmit with the sale id, and
        // Cancelar makes it call OnCancel with "sale:" plus the sale id.
        if (document is null)
        {
            RenderButton(builder, 10, BrandButton, "send", "Transmitir", Click(() => Request(ActionKind.TransmitNormal, sale, null)));
            RenderButton(builder, 11, DangerButton, "cancel", "Cancelar venda", Click(() => Request(ActionKind.Cancel, sale, null)));
        }
        else if (document.Status == "preparada")
        {
            RenderButton(builder, 12, BrandButton, "send", "Transmitir", Click(() => Request(ActionKind.TransmitNormal, sale, document)));
            RenderButton(builder, 13, DangerButton, "cancel", "Cancelar venda", Click(() => Request(ActionKind.Cancel, sale, document)));
        }
        else if (document.Status is "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada")
        {
            // Rejection codes are compared as exact strings. For 539 with no normal replacement
            // yet, the only ways forward are taking the next number or cancelling the sale.
            if (document.ErrorCode == "539" && replacement is null)
            {
                RenderButton(builder, 14, BrandButton, "refresh", "Usar próximo número", Click(() => Request(ActionKind.ReissueNext, sale, document)));
                RenderButton(builder, 15, DangerButton, "cancel", "Cancelar venda", Click(() => Request(ActionKind.Cancel, sale, document)));
            }
            else if (document.ErrorCode == "539")
            {
                builder.OpenElement(16, "small");
                builder.AddContent(17, $"Nova tentativa: série {replacement.Series}, nº {replacement.Number} · {StatusName(replacement)}");
                builder.CloseElement();
            }
            else if (document.ErrorCode == "613" && replacement is null)
            {
                RenderButton(builder, 18, BrandButton, "refresh", "Corrigir", Click(() => Request(ActionKind.ReissueNext, sale, document)));
            }
            else if (document.ErrorCode == "613")
            {
                builder.OpenElement(19, "small");
                builder.AddContent(20, $"Correção: série {replacement.Series}, nº {replacement.Number} · {StatusName(replacement)}");
                builder.CloseElement();
            }
            else
            {
                RenderButton(builder, 21, BrandButton, "edit", "Corrigir", Click(() => OnCorrect.InvokeAsync(document.Id)));
            }
            // FiscalCancellationPolicy decides whether a rejected number may be voided from its
            // status and code.
            if (FiscalCancellationPolicy.CanVoidRejected(document.Status, document.ErrorCode))
                RenderButton(builder, 22, LightButton, "cancel", "Inutilizar", Click(() => Request(ActionKind.Void, sale, document)));
            // The 539 case already rendered its Cancel button above, or deliberately has none once
            // a replacement exists, so this check keeps it from appearing twice.
            if (document.ErrorCode != "539")
                RenderButton(builder, 23, DangerButton, "cancel", "Cancelar venda", Click(() => Request(ActionKind.Cancel, sale, document)));
        }
        else if (document.Status is "retorno_desconhecido" or "contingencia_sem_resposta" or "transmitindo")
        {
            // These statuses have no known outcome, so the row offers a status query or voiding
            // the number.
            RenderButton(builder, 24, LightButton, "search", "Consultar", Click(() => OnQuery.InvokeAsync(document.Id)));
            RenderButton(builder, 25, DangerButton, "cancel", "Inutilizar", Click(() => Request(ActionKind.Void, sale, document)));
        }
        else if (document.Status is "contingencia_pendente_envio" or "contingencia_gerada" or "contingencia_inexistente_confirmada")
        {
            // Retransmitting uses TransmitContingency, which ConfirmAction sends to
            // OnTransmitDocument with this document's id.
            RenderButton(builder, 26, BrandButton, "refresh", "Retransmitir", Click(() => Request(ActionKind.TransmitContingency, sale, document)));
            RenderButton(builder, 27, DangerButton, "cancel", "Inutilizar", Click(() => Request(ActionKind.Void, sale, document)));
        }
        else if (document.Status == "normal_inexistente_confirmada")
        {
            RenderButton(builder, 28, LightButton, "cancel", "Inutilizar", Click(() => Request(ActionKind.Void, sale, document)));
        }
        else if (document.Status == "normal_cancelamento_pendente")
        {
            RenderButton(builder, 29, DangerButton, "refresh", "Cancelar", Click(() => Request(ActionKind.Cancel, sale, document)));
        }
        else if (document.Status == "normal_inutilizacao_pendente")
        {
            RenderButton(builder, 30, LightButton, "refresh", "Inutilizar", Click(() => Request(ActionKind.Void, sale, document)));
        }
        else if (document.Status == "inutilizada")
        {
            // The voided document is not passed on. The dialog then shows the next series and
            // number for the sale's transmission type, and ConfirmAction calls OnTransmit with the
            // sale id.
            RenderButton(builder, 31, BrandButton, "send", "Emitir novamente", Click(() => Request(ActionKind.TransmitNormal, sale, null)));
        }
        else if (document.Status == "autorizada")
        {
            RenderButton(builder, 32, DangerButton, "cancel", "Cancelar venda", Click(() => Request(ActionKind.Cancel, sale, document)));
        }
        builder.CloseRegion();
    }

    /// <summary>
    /// The batch button only sets ConfirmBatch, and the real send happens in ConfirmBatchAsync. The
    /// pending-work buttons appear only on the "pendentes" tab.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder builder, int sequence)
    {
        var selectedCount = SelectedRows.Count;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "footer");
        builder.AddAttribute(1, "class", "fiscal-sales-footer");
        builder.AddMarkupContent(2, "<small>Falhas sem retorno exigem consulta. Nenhum documento pendente é reenviado automaticamente.</small>");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "fiscal-sales-footer-actions");
        if (selectedCount > 0)
        {
            if (RetransmitMode)
                RenderButton(builder, 5, BrandButton, "refresh", $"Validar e retransmitir selecionadas ({selectedCount})",
                    Click(() => ConfirmBatch = true),
                    "Valida com o cadastro fiscal sincronizado e retransmite as contingências selecionadas em sequência, sem imprimir");
            else
                RenderButton(builder, 6, BrandButton, "send", $"Transmitir todas ({selectedCount})",
                    Click(() => ConfirmBatch = true), "Transmite as vendas selecionadas em sequência, sem imprimir");
        }
        // HasPendingWork looks at every document passed in, ignoring the date, payment and model
        // filters, so the buttons can show even when the visible list is empty.
        if (Filter == "pendentes" && HasPendingWork)
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "fiscal-sales-pending-actions");
            // Processing pending items runs without a dialog; voiding them first opens
            // RenderVoidPendingConfirmation.
            RenderButton(builder, 9, BrandButton, "refresh", "Processar pendências",
                EventCallback.Factory.Create<MouseEventArgs>(this, OnProcessPending),
                "Consultar, regularizar e transmitir as pendências em sequência");
            RenderButton(builder, 10, DangerButton, "cancel", "Inutilizar pendências",
                Click(() => ConfirmVoidPending = true),
                "Consultar e inutilizar as numerações pendentes que a SEFAZ permitir");
            builder.CloseElement();
        }
        // Closing is never disabled by Busy, unlike the other footer buttons.
        RenderButton(builder, 11, LightButton, "close", "Fechar",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnClose), lockWhileBusy: false);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the single-action dialog from the Confirmation* properties. Its caller shows it only
    /// when ConfirmationSale is set, which the sale lines here rely on.
    /// </summary>
    private void RenderConfirmation(RenderTreeBuilder builder, int sequence)
    {
        // Cancel and Void use the cancel icon, Archive the archive icon, contingency resend the
        // refresh icon, and everything else the send icon.
        var icon = PendingAction is ActionKind.Cancel or ActionKind.Void ? "cancel"
            : PendingAction == ActionKind.Archive ? "archive"
            : PendingAction == ActionKind.TransmitContingency ? "refresh" : "send";
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fiscal-confirm-backdrop");
        // A backdrop click goes to CancelAction, which does nothing while Busy, so the dialog
        // cannot be dismissed mid-operation.
        builder.AddAttribute(2, "onclick", Click(CancelAction));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "fiscal-confirm-card");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "fiscal-confirm-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.OpenElement(9, "h4");
        builder.AddAttribute(10, "id", "fiscal-confirm-title");
        builder.AddContent(11, ConfirmationTitle);
        builder.CloseElement();
        builder.OpenElement(12, "p");
        builder.AddContent(13, ConfirmationText);
        builder.CloseElement();
        builder.OpenElement(14, "dl");
        builder.OpenElement(15, "div");
        builder.AddMarkupContent(16, "<dt>Venda</dt>");
        builder.OpenElement(17, "dd");
        builder.AddContent(18, $"#{ConfirmationSale.SaleNumber:000000}");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(19, "div");
        builder.OpenElement(20, "dt");
        builder.AddContent(21, ConfirmationDocumentLabel);
        builder.CloseElement();
        builder.OpenElement(22, "dd");
        // The document's own series and number when one exists; otherwise the current counters for
        // the model the sale would be sent as.
        builder.AddContent(23, $"Série {ConfirmationSeries}, nº {ConfirmationNumber}");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "div");
        builder.AddMarkupContent(25, "<dt>Valor</dt>");
        builder.OpenElement(26, "dd");
        builder.AddContent(27, ConfirmationSale.Total.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(28, "small");
        builder.AddContent(29, ConfirmationNote);
        builder.CloseElement();
        builder.OpenElement(30, "footer");
        RenderButton(builder, 31, LightButton, "close", "Não", Click(CancelAction));
        // Clicking it runs ConfirmAction, which clears the dialog state before it awaits the
        // parent.
        RenderButton(builder, 32, BrandButton, icon, ConfirmationButton, Click(ConfirmAction));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Asks to confirm a batch transmission or retransmission, depending on the current tab. The
    /// count and total come from SelectedRows, so they cover only keys still visible under the
    /// current filters.
    /// </summary>
    private void RenderBatchConfirmation(RenderTreeBuilder builder, int sequence)
    {
        var count = SelectedRows.Count;
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fiscal-confirm-backdrop");
        builder.AddAttribute(2, "onclick", Click(() => ConfirmBatch = false));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "fiscal-confirm-card");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "fiscal-batch-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        if (RetransmitMode)
        {
            builder.AddMarkupContent(9, "<h4 id=\"fiscal-batch-title\">Validar e retransmitir em lote</h4>");
            builder.OpenElement(10, "p");
            // Singular and plural follow the count, for example 1 gives "contingência selecionada"
            // and 3 gives "contingências selecionadas".
            builder.AddContent(11, $"Deseja validar e retransmitir {count} {(count == 1 ? "contingência selecionada" : "contingências selecionadas")}?");
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(12, "<h4 id=\"fiscal-batch-title\">Transmitir em lote</h4>");
            builder.OpenElement(13, "p");
            // For 1 this reads "1 venda selecionada" and for 4 "4 vendas selecionadas".
            builder.AddContent(14, $"Deseja emitir e transmitir {count} {(count == 1 ? "venda" : "vendas")} selecionada{(count == 1 ? "" : "s")}?");
            builder.CloseElement();
        }
        builder.OpenElement(15, "dl");
        builder.OpenElement(16, "div");
        builder.OpenElement(17, "dt");
        builder.AddContent(18, RetransmitMode ? "Notas" : "Vendas");
        builder.CloseElement();
        builder.OpenElement(19, "dd");
        builder.AddContent(20, count);
        builder.CloseElement();
        builder.CloseElement();
        if (ShowTotals)
        {
            builder.OpenElement(21, "div");
            builder.AddMarkupContent(22, "<dt>Valor total</dt>");
            builder.OpenElement(23, "dd");
            builder.AddContent(24, SelectedTotal.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        if (RetransmitMode)
            builder.AddMarkupContent(25, "<small>Cada nota usa o cadastro fiscal já sincronizado neste PDV e mantém a mesma série, número e chave da contingência. São enviadas uma por vez, da mais antiga para a mais nova, sem imprimir. Notas que não passarem na validação são puladas; se a SEFAZ não responder, o lote para. Após a autorização, a tentativa normal da venda é inutilizada automaticamente.</small>");
        else
            builder.AddMarkupContent(26, "<small>As notas são enviadas uma por vez, da venda mais antiga para a mais nova, e cada uma consome a próxima numeração. Nada é impresso. Se a SEFAZ não responder, o lote para.</small>");
        builder.OpenElement(27, "footer");
        RenderButton(builder, 28, LightButton, "close", "Não", Click(() => ConfirmBatch = false));
        // ConfirmBatchAsync reads RetransmitMode again when clicked, and ChangeFilter closes this
        // dialog, so the label and the callback always refer to the same tab.
        RenderButton(builder, 29, BrandButton, RetransmitMode ? "refresh" : "send",
            RetransmitMode ? "Sim, retransmitir" : "Sim, transmitir", Click(ConfirmBatchAsync));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Confirms voiding all pending numbers. Accepting calls ConfirmVoidPendingAsync, which invokes
    /// the parent with no arguments.
    /// </summary>
    private void RenderVoidPendingConfirmation(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fiscal-confirm-backdrop");
        builder.AddAttribute(2, "onclick", Click(() => ConfirmVoidPending = false));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "fiscal-confirm-card");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "fiscal-void-all-title");
        builder.AddEventStopPropagationAttribute(8, "onclick", true);
        builder.AddMarkupContent(9, "<h4 id=\"fiscal-void-all-title\">Inutilizar pendências fiscais</h4>");
        builder.AddMarkupContent(10, "<p>Deseja consultar e inutilizar todas as numerações pendentes que ainda não existem na SEFAZ?</p>");
        builder.AddMarkupContent(11, "<small>A venda será preservada. Numerações já utilizadas ou situações sem confirmação não serão marcadas como inutilizadas.</small>");
        builder.OpenElement(12, "footer");
        // The decline button stays enabled while Busy, and its handler only clears the flag.
        RenderButton(builder, 13, LightButton, "close", "Não", Click(() => ConfirmVoidPending = false), lockWhileBusy: false);
        RenderButton(builder, 14, DangerButton, "cancel", "Sim, inutilizar", Click(ConfirmVoidPendingAsync));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Draws a button with an icon and label inside its own region, so callers can give any
    /// sequence number. The title is added only when one is supplied.
    /// </summary>
    private void RenderButton(RenderTreeBuilder builder, int sequence, string cssClass, string icon, string label,
        EventCallback<MouseEventArgs> onClick, string title = null, bool lockWhileBusy = true)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "type", "button");
        // With lockWhileBusy the disabled attribute follows Busy, so buttons turn on and off as
        // the parent changes that flag.
        if (lockWhileBusy) builder.AddAttribute(3, "disabled", Busy);
        if (title is not null) builder.AddAttribute(4, "title", title);
        builder.AddAttribute(5, "onclick", onClick);
        builder.AddContent(6, Icon(icon));
        builder.OpenElement(7, "span");
        builder.AddContent(8, label);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Both overloads create callbacks with this component as the receiver, so the component
    /// renders again once the handler finishes, or after the returned task completes for the async
    /// form.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);
    private EventCallback<MouseEventArgs> Click(Func<Task> action) => EventCallback.Factory.Create<MouseEventArgs>(this, action);

    // Fonte única da decisão "NF-e ou NFC-e?". O alternador do ticket passa por
    // aqui, assim a listagem sempre mostra a mesma decisão com que a nota será
    // transmitida — sem esta regra duplicada entre a tela e o componente.
    private string TransmissionTypeOf(SaleSnapshot sale) => TransmissionType?.Invoke(sale)
        ?? FiscalDocumentSelectionPolicy.SelectForTransmission(sale.DocumentType, sale.Customer, sale.RequestNfe);

    /// <summary>
    /// Uses the document's model when a document is being confirmed, else the model the sale would
    /// be sent as. It defaults to "nfce" only when no sale is set.
    /// </summary>
    private string ConfirmationDocumentType => ConfirmationDocument?.DocumentType
        ?? (ConfirmationSale is null ? "nfce" : TransmissionTypeOf(ConfirmationSale));
    private string ConfirmationDocumentLabel => ConfirmationDocumentType == "nfe"
        ? "NF-e modelo 55" : "NFC-e modelo 65";
    /// <summary>
    /// For example, a sale with no document whose transmission type is "nfe" shows CurrentNfeSeries
    /// and CurrentNfeNumber, while an existing document always shows its own series and number.
    /// </summary>
    private int ConfirmationSeries => ConfirmationDocument?.Series
        ?? (ConfirmationDocumentType == "nfe" ? CurrentNfeSeries : CurrentNfceSeries);
    private int ConfirmationNumber => ConfirmationDocument?.Number
        ?? (ConfirmationDocumentType == "nfe" ? CurrentNfeNumber : CurrentNfceNumber);
    /// <summary>
    /// The default branch covers TransmitNormal and TransmitContingency and names the model from
    /// ConfirmationDocumentType.
    /// </summary>
    private string ConfirmationTitle => PendingAction switch
    {
        ActionKind.Cancel => "Confirmar cancelamento",
        ActionKind.Void => "Confirmar inutilização",
        ActionKind.Archive => "Arquivar pendência local",
        ActionKind.ReissueNext => "Corrigir sequência da NFC-e",
        _ => "Confirmar transmissão da " + (ConfirmationDocumentType == "nfe" ? "NF-e" : "NFC-e")
    };
    /// <summary>
    /// The ReissueNext text cites the rejected document's series and number, taken from
    /// ConfirmationDocument through the Confirmation* properties.
    /// </summary>
    private string ConfirmationText => PendingAction switch
    {
        ActionKind.Cancel => "Deseja cancelar esta venda e estornar estoque, pagamentos e caixa?",
        ActionKind.Void => "Deseja inutilizar esta numeração rejeitada ou confirmada como inexistente?",
        ActionKind.Archive => "Deseja retirar esta pendência da fila ativa e mantê-la na aba Arquivadas?",
        ActionKind.TransmitContingency => "Deseja transmitir esta NFC-e emitida em contingência?",
        ActionKind.ReissueNext => $"A NFC-e série {ConfirmationSeries}, nº {ConfirmationNumber} continuará no histórico com o erro. Deseja reenviar a mesma venda usando a próxima numeração disponível?",
        _ => "Deseja emitir e transmitir esta nota fiscal?"
    };
    /// <summary>
    /// The ReissueNext note and button show the current NFC-e counters as the number to be
    /// reserved, whatever the rejected document's own series.
    /// </summary>
    private string ConfirmationNote => PendingAction switch
    {
        ActionKind.Cancel => "Se houver documento fiscal autorizado, o estorno interno só ocorrerá após a SEFAZ homologar o cancelamento.",
        ActionKind.Void => "A inutilização será enviada à SEFAZ e ficará registrada no histórico; a venda continuará ativa.",
        ActionKind.Archive => "A ação é somente local: não envia nada à SEFAZ, não apaga o histórico e não altera a venda.",
        ActionKind.TransmitContingency => "Será enviado o mesmo XML assinado e a mesma chave gerados no momento da contingência.",
        ActionKind.ReissueNext => $"Será reservada a série {CurrentNfceSeries}, nº {CurrentNfceNumber}. A venda não será duplicada.",
        _ => "A série e o próximo número da " + (ConfirmationDocumentType == "nfe" ? "NF-e" : "NFC-e") + " serão consumidos no início desta emissão."
    };
    private string ConfirmationButton => PendingAction switch
    {
        ActionKind.Cancel => "Sim, cancelar",
        ActionKind.Void => "Sim, inutilizar",
        ActionKind.Archive => "Sim, arquivar",
        ActionKind.ReissueNext => $"Emitir nº {CurrentNfceNumber}",
        _ => "Sim, transmitir"
    };

    /// <summary>
    /// Must always equal one of the Filters ids, because ActiveFilterName uses First, which throws
    /// when nothing matches.
    /// </summary>
    private string Filter = "nao_transmitidas";
    /// <summary>
    /// Empty payment and model filters mean no filtering.
    /// </summary>
    private string PaymentFilter = "";
    private string ModelFilter = "";
    /// <summary>
    /// Both bounds start at the day the component is created, so the panel opens showing only
    /// today's sales.
    /// </summary>
    private DateTime StartDate = DateTime.Today;
    private DateTime EndDate = DateTime.Today;
    /// <summary>
    /// Id and label pairs in tab order. The ids are the cases handled by Matches, and "todas" falls
    /// through to true there.
    /// </summary>
    private static readonly (string Id, string Name)[] Filters =
    {
        ("nao_transmitidas", "Não transmitidas"), ("autorizadas", "Autorizadas"), ("rejeitadas", "Rejeitadas/erros"),
        ("pendentes", "Pendentes"), ("finalizadas", "Canceladas/inutilizadas"), ("arquivadas", "Arquivadas"), ("todas", "Todas")
    };

    /// <summary>
    /// Row pairs a sale with one of its documents, or with null when the sale has no matching
    /// document.
    /// </summary>
    private sealed record PaymentOption(int Id, string Name);
    private sealed record Row(SaleSnapshot Sale, FiscalDocument Document);

    /// <summary>
    /// Groups payments of all sales by MethodId and names each group after its first non-blank
    /// name, or "Forma 3" for method 3 if every name is blank, then sorts by that name.
    /// </summary>
    private IReadOnlyList<PaymentOption> PaymentOptions => Sales.SelectMany(x => x.Payments)
        .GroupBy(x => x.MethodId).Select(x => new PaymentOption(x.Key, x.Select(p => p.Name)
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? $"Forma {x.Key}")).OrderBy(x => x.Name).ToList();

    /// <summary>
    /// Rebuilds from the parameters on each access, applying date, payment, model and then tab
    /// status. Keeping it uncached means parameter changes always show on the next render.
    /// </summary>
    private List<Row> FilteredRows => BuildRows()
        .Where(MatchesDate)
        .Where(MatchesPayment)
        .Where(MatchesModel)
        .Where(Matches).ToList();
    /// <summary>
    /// Removes repeated sales, keeping the first, which is the newest row because BuildRows sorts
    /// by descending date.
    /// </summary>
    private IReadOnlyList<SaleSnapshot> FilteredSales => FilteredRows
        .Select(x => x.Sale).GroupBy(x => x.Id).Select(x => x.First()).ToList();
    private int FilteredSaleCount => FilteredSales.Count;
    private decimal FilteredSalesTotal => FilteredSales.Sum(x => x.Total);
    private string ActiveFilterName => Filters.First(x => x.Id == Filter).Name;
    /// <summary>
    /// Uses the same set of statuses as the "pendentes" case in Matches.
    /// </summary>
    private bool HasPendingWork => Documents.Any(x => x.Status is "retorno_desconhecido" or "transmitindo"
        or "contingencia_gerada" or "contingencia_pendente_envio" or "contingencia_sem_resposta"
        or "contingencia_inexistente_confirmada" or "normal_inexistente_confirmada"
        or "normal_cancelamento_pendente" or "normal_inutilizacao_pendente");

    /// <summary>
    /// For each sale, takes its documents of the same model, or of any model when the sale is
    /// non-fiscal. A sale with no documents gives one row with a null document. Rows are finally
    /// sorted newest first by document creation time, falling back to the sale date.
    /// </summary>
    private List<Row> BuildRows()
    {
        var rows = new List<Row>();
        foreach (var sale in Sales)
        {
            var saleDocuments = Documents.Where(d => d.SaleId == sale.Id
                    && (sale.DocumentType == "nao_fiscal" || d.DocumentType == sale.DocumentType))
                .OrderBy(d => d.CreatedAt)
                .ToList();
            if (saleDocuments.Count == 0)
            {
                rows.Add(new Row(sale, null));
                continue;
            }
            // A sale with a normal attempt created at 10:00 and a contingency at 10:05 gives two
            // rows. After the final sort the contingency row comes first, and the stable sort
            // keeps the inner order when times are equal.
            rows.AddRange(saleDocuments.Select(document => new Row(sale, document)));
        }
        return rows.OrderByDescending(x => x.Document?.CreatedAt ?? x.Sale.Date).ToList();
    }
    /// <summary>
    /// Compares date parts only, inclusive at both ends, so with both bounds today every sale from
    /// 00:00 to 23:59 matches.
    /// </summary>
    private bool MatchesDate(Row row) => row.Sale.Date.Date >= StartDate.Date && row.Sale.Date.Date <= EndDate.Date;
    /// <summary>
    /// A sale matches when any one of its payments uses the selected method, so a split payment
    /// appears under each of its methods.
    /// </summary>
    private bool MatchesPayment(Row row) => string.IsNullOrWhiteSpace(PaymentFilter)
        || row.Sale.Payments.Any(x => x.MethodId.ToString() == PaymentFilter);

    /// <summary>
    /// A sale without a document is judged by its own type, so a "nao_fiscal" sale never matches
    /// the "nfe" or "nfce" filters.
    /// </summary>
    private bool MatchesModel(Row row) => string.IsNullOrWhiteSpace(ModelFilter)
        || (row.Document?.DocumentType ?? row.Sale.DocumentType) == ModelFilter;

    /// <summary>
    /// A cancelled sale appears only under "finalizadas" and "todas", whatever its document status.
    /// For other sales the tab is matched against the document status, and a missing document
    /// counts as not yet transmitted.
    /// </summary>
    private bool Matches(Row row)
    {
        if (row.Sale.Status == "cancelada") return Filter is "finalizadas" or "todas";
        var status = row.Document?.Status;
        return Filter switch
        {
            "autorizadas" => status == "autorizada",
            "rejeitadas" => status is "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada",
            "pendentes" => status is "retorno_desconhecido" or "transmitindo" or "contingencia_gerada"
                or "contingencia_pendente_envio" or "contingencia_sem_resposta" or "contingencia_inexistente_confirmada"
                or "normal_inexistente_confirmada" or "normal_cancelamento_pendente" or "normal_inutilizacao_pendente",
            "finalizadas" => status is "cancelada" or "inutilizada" or "numero_utilizado_outra_chave",
            "arquivadas" => status == "arquivada",
            "nao_transmitidas" => row.Document == null || status == "preparada",
            _ => true
        };
    }

    /// <summary>
    /// Archiving is allowed only for these unresolved or closed-out statuses; authorized,
    /// cancelled, voided, prepared and in-flight cancel or void documents cannot be archived.
    /// </summary>
    private static bool CanArchive(FiscalDocument document) => document.Status is
        "rejeitada" or "erro" or "pendente_ajuste" or "contingencia_rejeitada" or "retorno_desconhecido"
        or "contingencia_sem_resposta" or "contingencia_pendente_envio" or "contingencia_gerada"
        or "contingencia_inexistente_confirmada" or "normal_inexistente_confirmada"
        or "numero_utilizado_outra_chave";
    private bool HasRelatedContingency(FiscalDocument document) => Documents.Any(x =>
        x.RelatedDocumentId == document.Id && x.EmissionMode == "contingencia" && !string.IsNullOrWhiteSpace(x.AccessKey));
    /// <summary>
    /// Finds the first document that names this one as its related document and whose EmissionMode
    /// starts with "normal", compared ordinally.
    /// </summary>
    private FiscalDocument ReplacementFor(FiscalDocument document) => document is null ? null : Documents.FirstOrDefault(x =>
        x.RelatedDocumentId == document.Id && x.EmissionMode.StartsWith("normal", StringComparison.Ordinal));
    /// <summary>
    /// For example, a contingency in series 1, number 250 reads "Contingência · série 1, nº 250".
    /// </summary>
    private static string DocumentIdentity(FiscalDocument document) =>
        $"{(document.EmissionMode == "contingencia" ? "Contingência" : "Normal")} · série {document.Series}, nº {document.Number}";
    /// <summary>
    /// Describes what the row is for: a rejected contingency to fix and resend, or a failed normal
    /// attempt to void. A null document means the sale was never emitted.
    /// </summary>
    private static string DocumentRole(FiscalDocument document) => document is null ? "Venda sem emissão"
        : document.EmissionMode switch
        {
            "contingencia" when document.Status == "contingencia_rejeitada" => "Contingência para corrigir e reenviar",
            "contingencia" => "Contingência",
            "normal" when document.Status is "erro" or "rejeitada" or "pendente_ajuste" => "Tentativa normal para inutilizar",
            _ => "Emissão normal"
        };

    /// <summary>
    /// Uses the document's model when present, else the sale's. Any value other than "nfe" or
    /// "nfce" is shown as non-fiscal.
    /// </summary>
    private static string DocumentLabel(SaleSnapshot sale, FiscalDocument document) => (document?.DocumentType ?? sale.DocumentType) switch
    {
        "nfe" => "NF-e modelo 55",
        "nfce" => "NFC-e modelo 65",
        _ => "Documento não fiscal"
    };
    /// <summary>
    /// Maps status codes to labels and shows an unknown status as its raw text; a null document
    /// reads "Não transmitida". An authorized document's label also says whether it came from
    /// contingency.
    /// </summary>
    private static string StatusName(FiscalDocument document) => document?.Status switch
    {
        "preparada" => "Pronta para transmitir", "autorizada" => document.EmissionMode == "contingencia"
            ? "Contingência autorizada" : "Autorizada",
        "rejeitada" => "Rejeitada", "erro" => "Erro local", "pendente_ajuste" => "Pendente de ajuste",
        "contingencia_rejeitada" => "Contingência pendente de ajuste", "retorno_desconhecido" => "Sem retorno",
        "transmitindo" => "Transmitindo", "contingencia_gerada" => "Contingência gerada",
        "contingencia_pendente_envio" => "Contingência pendente de envio",
        "contingencia_inexistente_confirmada" => "Contingência não localizada",
        "normal_inexistente_confirmada" => "Normal não localizada",
        "normal_cancelamento_pendente" => "Cancelamento pendente",
        "normal_inutilizacao_pendente" => "Inutilização pendente",
        "numero_utilizado_outra_chave" => "Número já utilizado — encerrada", "arquivada" => "Arquivada sem ação fiscal",
        "cancelada" => "Cancelada", "inutilizada" => "Inutilizada", _ => document?.Status ?? "Não transmitida"
    };
    /// <summary>
    /// A document target is its bare id, and a sale without a document becomes "sale:" plus its id,
    /// for example "sale:abc", so callbacks can tell the two apart.
    /// </summary>
    private static string ActionTarget(SaleSnapshot sale, FiscalDocument document) => document?.Id ?? "sale:" + sale.Id;
    /// <summary>
    /// Returns inline SVG as raw markup. Any unlisted name, including "close", gets the X glyph.
    /// </summary>
    private static MarkupString Icon(string name) => new(name switch
    {
        "printer" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M6 9V3h12v6M6 18H4a2 2 0 0 1-2-2v-5a2 2 0 0 1 2-2h16a2 2 0 0 1 2 2v5a2 2 0 0 1-2 2h-2M6 14h12v7H6z'/></svg>",
        "eye" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M2 12s3.5-6 10-6 10 6 10 6-3.5 6-10 6S2 12 2 12z'/><circle cx='12' cy='12' r='2.5'/></svg>",
        "user" => "<svg viewBox='0 0 24 24' aria-hidden='true'><circle cx='12' cy='8' r='4'/><path d='M4 21c0-4 3.6-7 8-7s8 3 8 7'/></svg>",
        "search" => "<svg viewBox='0 0 24 24' aria-hidden='true'><circle cx='11' cy='11' r='7'/><path d='m20 20-4-4'/></svg>",
        "edit" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M12 20h9'/><path d='M16.5 3.5a2.1 2.1 0 0 1 3 3L8 18l-4 1 1-4z'/></svg>",
        "refresh" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M20 7v5h-5M4 17v-5h5'/><path d='M18.5 9A7 7 0 0 0 6 6.5L4 9M5.5 15A7 7 0 0 0 18 17.5l2-2.5'/></svg>",
        "send" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='m22 2-7 20-4-9-9-4zM22 2 11 13'/></svg>",
        "cancel" => "<svg viewBox='0 0 24 24' aria-hidden='true'><circle cx='12' cy='12' r='9'/><path d='m9 9 6 6m0-6-6 6'/></svg>",
        "archive" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M4 7h16v13H4zM3 3h18v4H3zM9 11h6'/></svg>",
        "whatsapp" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M20.5 11.6a8.5 8.5 0 0 1-12.6 7.4L3.5 20.5l1.5-4.3A8.5 8.5 0 1 1 20.5 11.6z'/><path d='M9 8.5c.2 2.9 2.6 5.4 5.5 5.8l1-1.3-1.7-.9-.8.7a4 4 0 0 1-2-2l.7-.8-.9-1.7z'/></svg>",
        "mail" => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='M3 6h18v12H3z'/><path d='m3 7 9 6 9-6'/></svg>",
        _ => "<svg viewBox='0 0 24 24' aria-hidden='true'><path d='m6 6 12 12M18 6 6 18'/></svg>"
    });
    /// <summary>
    /// Prefixes the code when there is one, so code 539 with message M reads "539: M"; otherwise
    /// only the message is shown.
    /// </summary>
    private static string ErrorText(FiscalDocument document) => string.IsNullOrWhiteSpace(document.ErrorCode)
        ? document.ErrorMessage : document.ErrorCode + ": " + document.ErrorMessage;

    /// <summary>
    /// The single actions that go through the confirmation dialog; ConfirmAction maps each one to
    /// its callback.
    /// </summary>
    private enum ActionKind
    {
        None,
        TransmitNormal,
        TransmitContingency,
        ReissueNext,
        Cancel,
        Void,
        Archive
    }

    /// <summary>
    /// Set together by Request and cleared together by CancelAction. A non-null ConfirmationSale is
    /// what shows the dialog.
    /// </summary>
    private ActionKind PendingAction = ActionKind.None;
    private bool ConfirmVoidPending;
    private SaleSnapshot ConfirmationSale;
    private FiscalDocument ConfirmationDocument;

    /// <summary>
    /// Does not check Busy, since the buttons that call it are already disabled while busy. A new
    /// request replaces any pending one.
    /// </summary>
    private void Request(ActionKind action, SaleSnapshot sale, FiscalDocument document)
    {
        PendingAction = action;
        ConfirmationSale = sale;
        ConfirmationDocument = document;
    }
    /// <summary>
    /// Refuses to clear while Busy, so an operation in progress keeps its dialog state.
    /// </summary>
    private void CancelAction()
    {
        if (Busy) return;
        ConfirmationSale = null;
        ConfirmationDocument = null;
        PendingAction = ActionKind.None;
    }
    /// <summary>
    /// Copies the pending state and clears it before awaiting, so the dialog closes on the next
    /// render and a second click finds no sale. TransmitNormal and Cancel work without a document,
    /// but the other actions do nothing when the document is null.
    /// </summary>
    private async Task ConfirmAction()
    {
        if (ConfirmationSale is null || Busy) return;
        var sale = ConfirmationSale;
        var document = ConfirmationDocument;
        var action = PendingAction;
        CancelAction();
        if (action == ActionKind.TransmitNormal) await OnTransmit.InvokeAsync(sale.Id);
        else if (document is not null && action == ActionKind.TransmitContingency) await OnTransmitDocument.InvokeAsync(document.Id);
        else if (document is not null && action == ActionKind.ReissueNext) await OnReissueNext.InvokeAsync(document.Id);
        else if (action == ActionKind.Cancel) await OnCancel.InvokeAsync(ActionTarget(sale, document));
        else if (document is not null && action == ActionKind.Void) await OnVoid.InvokeAsync(document.Id);
        else if (document is not null && action == ActionKind.Archive) await OnArchive.InvokeAsync(document.Id);
    }

    /// <summary>
    /// Receive the selected keys, oldest sale first: sale ids for batch transmission, document ids
    /// for contingency retransmission.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<string>> OnTransmitBatch { get; set; }
    [Parameter] public EventCallback<IReadOnlyList<string>> OnRetransmitBatch { get; set; }

    /// <summary>
    /// Caps both the number of selected keys and the size of each batch sent to the parent.
    /// </summary>
    private const int BatchLimit = 20;
    /// <summary>
    /// Keys stay in the set after a date, payment or model change hides their rows, but
    /// SelectedRows counts only keys that are still selectable and visible.
    /// </summary>
    private readonly HashSet<string> SelectedIds = new();
    private int SelectionVersion;
    private bool ConfirmBatch;
    private string BatchWarning = "";
    // Filtro em que cada documento usa a SUA PRÓPRIA série e número. Trocar de
    // aba limpa a seleção para não transmitir nada fora do filtro exibido.
    private bool RetransmitMode => Filter == "rejeitadas";

    /// <summary>
    /// Only a contingency document rejected in contingency, on a sale that is not cancelled,
    /// qualifies, and code 539 is excluded.
    /// </summary>
    private static bool IsRetransmittable(Row row) => row.Sale.Status != "cancelada"
        && row.Document is { EmissionMode: "contingencia", Status: "contingencia_rejeitada" } document
        && document.ErrorCode != "539";

    /// <summary>
    /// Rows can be selected only on the rejection tab (retransmittable contingencies) and on the
    /// not-transmitted tab (live sales with no document or a prepared one); every other tab has
    /// none.
    /// </summary>
    private bool IsSelectable(Row row) => RetransmitMode
        ? IsRetransmittable(row)
        : Filter == "nao_transmitidas" && row.Sale.Status != "cancelada"
            && (row.Document is null || row.Document.Status == "preparada");
    private string SelectionKey(Row row) => RetransmitMode && row.Document is not null
        ? row.Document.Id : row.Sale.Id;
    private List<Row> SelectableRows => FilteredRows.Where(IsSelectable).ToList();
    /// <summary>
    /// Groups by key, so two prepared documents of the same sale, which share the sale id key,
    /// count as one selection.
    /// </summary>
    private List<Row> SelectedRows => SelectableRows.Where(x => SelectedIds.Contains(SelectionKey(x))).GroupBy(SelectionKey).Select(x => x.First()).ToList();
    /// <summary>
    /// Sums each sale once, even when two of its documents are selected in retransmit mode.
    /// </summary>
    private decimal SelectedTotal => SelectedRows.Select(x => x.Sale).GroupBy(x => x.Id).Sum(x => x.First().Total);
    /// <summary>
    /// For example, with 35 selectable keys, 20 selected counts as all; with 5 selectable, all 5
    /// must be selected.
    /// </summary>
    private bool AllSelected => SelectedRows.Count is var selected && selected > 0
        && selected >= Math.Min(BatchLimit, SelectableRows.Select(SelectionKey).Distinct().Count());

    /// <summary>
    /// Switching tabs clears the selection, warning and batch dialog, and bumps the version so
    /// every checkbox is rebuilt unchecked.
    /// </summary>
    private void ChangeFilter(string filter)
    {
        if (Filter == filter) return;
        Filter = filter;
        SelectedIds.Clear();
        BatchWarning = "";
        ConfirmBatch = false;
        SelectionVersion++;
    }
    /// <summary>
    /// Removing a key always succeeds. Adding one is refused once 20 visible keys are selected, and
    /// the version bump rebuilds the checkbox the browser had already ticked.
    /// </summary>
    private void ToggleSelection(string key, bool selected)
    {
        BatchWarning = "";
        if (!selected)
        {
            SelectedIds.Remove(key);
            return;
        }
        if (SelectedRows.Count >= BatchLimit)
        {
            BatchWarning = $"Só é possível selecionar {BatchLimit} vendas para enviar em lote.";
            SelectionVersion++;
            return;
        }
        SelectedIds.Add(key);
    }
    /// <summary>
    /// Always clears first, so unticking also drops keys hidden by the other filters. Ticking takes
    /// the first 20 keys in list order, newest first. With 25 selectable, 20 are taken and the
    /// warning is shown.
    /// </summary>
    private void ToggleAll(bool selected)
    {
        BatchWarning = "";
        SelectedIds.Clear();
        if (selected)
        {
            var keys = SelectableRows.Select(SelectionKey).Distinct().ToList();
            foreach (var key in keys.Take(BatchLimit)) SelectedIds.Add(key);
            if (keys.Count > BatchLimit) BatchWarning = $"Foram selecionadas as {BatchLimit} primeiras. Só é possível enviar {BatchLimit} vendas por lote.";
        }
        SelectionVersion++;
    }
    /// <summary>
    /// Sends the keys oldest first, by sale date and then sale number, capped at BatchLimit. The
    /// tab mode is read before anything is cleared.
    /// </summary>
    private async Task ConfirmBatchAsync()
    {
        if (Busy) return;
        var retransmit = RetransmitMode;
        var keys = SelectedRows.OrderBy(x => x.Sale.Date)
            .ThenBy(x => x.Sale.SaleNumber)
            .Take(BatchLimit).Select(SelectionKey).ToList();
        ConfirmBatch = false;
        // With nothing left selected, the dialog just closes and no callback runs.
        if (keys.Count == 0) return;
        // The selection is cleared before the parent is awaited, so the list comes back with no
        // boxes ticked when the batch ends.
        SelectedIds.Clear();
        BatchWarning = "";
        SelectionVersion++;
        if (retransmit) await OnRetransmitBatch.InvokeAsync(keys);
        else await OnTransmitBatch.InvokeAsync(keys);
    }
    /// <summary>
    /// Closes the dialog before awaiting, so it does not stay open while the parent works.
    /// </summary>
    private async Task ConfirmVoidPendingAsync()
    {
        if (Busy) return;
        ConfirmVoidPending = false;
        await OnVoidPending.InvokeAsync();
    }
}
