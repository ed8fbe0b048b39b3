/*
 * Renders a modal panel where the user corrects a rejected fiscal document. The panel covers the
 * operation nature, per-item commercial data and tax fields, and the payment lines. The tree is
 * built by hand with a RenderTreeBuilder instead of Razor markup. The inputs write straight into
 * objects reached through the Draft parameter. The validate, save and retransmit buttons hand that
 * same Draft to the parent's callbacks. Retransmission first opens a local confirmation dialog,
 * tracked by ConfirmOpen, and fires OnRetransmit only after the user confirms. Item fields are
 * grouped by their key prefix into tax sections, and the payment totals are recomputed from the
 * draft on every render.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

/// <summary>
/// Correção guiada dos documentos fiscais rejeitados, com validação, rascunho e retransmissão.
/// </summary>
public class FiscalCorrectionPanel : ComponentBase
{
    /// <summary>
    /// Maps field keys to display captions, ignoring case. Label falls back to the key with
    /// underscores turned into spaces, so an unlisted key such as "icms_base_x" shows as "icms base
    /// x".
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["codigo_interno"] = "Código interno",
        ["codigo_ean"] = "EAN/GTIN",
        ["ncm_codigo"] = "NCM",
        ["cest_codigo"] = "CEST",
        ["cfop_codigo"] = "CFOP",
        ["origem_mercadoria"] = "Origem",
        ["codigo_beneficio_fiscal"] = "Benefício fiscal",
        ["icms_csosn"] = "CSOSN",
        ["icms_cst"] = "CST ICMS",
        ["icms_modalidade_bc"] = "Modalidade BC",
        ["icms_aliquota_saida"] = "Alíquota ICMS",
        ["icms_reducao_bc"] = "Redução BC",
        ["icms_modalidade_bc_st"] = "Modalidade BC ST",
        ["icms_aliquota_st"] = "Alíquota ST",
        ["icms_mva"] = "MVA",
        ["pis_situacao_tributaria"] = "CST PIS",
        ["pis_tipo_aliquota"] = "Tipo de alíquota PIS",
        ["pis_aliquota"] = "Alíquota PIS",
        ["cofins_situacao_tributaria"] = "CST COFINS",
        ["cofins_tipo_aliquota"] = "Tipo de alíquota COFINS",
        ["cofins_aliquota"] = "Alíquota COFINS",
        ["ipi_cst"] = "CST IPI",
        ["ipi_aliquota"] = "Alíquota IPI",
        ["unidade_sigla"] = "Unidade",
        ["regra_codigo"] = "Código da regra",
        ["regra_nome"] = "Descrição da regra"
    };

    /// <summary>
    /// The component's only private UI state. The "Salvar e retransmitir" button sets it, and it
    /// decides whether the confirmation dialog is rendered. It is cleared by the dialog's backdrop,
    /// by its "Não" button and by ConfirmRetransmission.
    /// </summary>
    private bool ConfirmOpen;

    /// <summary>
    /// The inputs write their values into this object and its items, fields and payments. The
    /// parent therefore sees the edits through the instance it passed in, with no change callback
    /// per field.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public Models.FiscalCorrectionDraft Draft { get; set; } = new();

    [Parameter]
    [EditorRequired]
    public Models.FiscalDocument Document { get; set; } = new();

    [Parameter]
    [EditorRequired]
    public Models.SaleSnapshot Sale { get; set; } = new();

    /// <summary>
    /// Defaults to an empty list, so the attempt history section is simply left out when the parent
    /// supplies nothing.
    /// </summary>
    [Parameter] public IReadOnlyList<Models.FiscalAttempt> Attempts { get; set; } = Array.Empty<Models.FiscalAttempt>();
    /// <summary>
    /// Disables the header close button, Cancel and the three action buttons while true. The parent
    /// owns this flag, because the component never sets it.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback<Models.FiscalCorrectionDraft> OnValidate { get; set; }
    [Parameter] public EventCallback<Models.FiscalCorrectionDraft> OnSave { get; set; }
    [Parameter] public EventCallback<Models.FiscalCorrectionDraft> OnRetransmit { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Shown only as a read-only value in the identification section.
    /// </summary>
    [Parameter] public string EnvironmentName { get; set; } = "Homologação";
    /// <summary>
    /// Rendered only when it is not null, empty or whitespace.
    /// </summary>
    [Parameter] public string Message { get; set; } = "";

    /// <summary>
    /// Recomputed on every render from the current payment amounts, so edits to a value show up in
    /// the totals on the next render.
    /// </summary>
    private decimal ReceivedTotal => Draft.Payments.Sum(x => x.Amount);
    /// <summary>
    /// Clamped at zero. With a sale total of 50.00 and 60.00 received, the change is 10.00. With
    /// 40.00 received it is 0, not -10.00.
    /// </summary>
    private decimal Change => Math.Max(0, ReceivedTotal - Sale.Total);

    /// <summary>
    /// Only an exact, case-sensitive "nfe" yields "NF-e". Every other value, including an empty
    /// one, is labelled as NFC-e.
    /// </summary>
    private string DocumentName => Document.DocumentType == "nfe" ? "NF-e" : "NFC-e";

    /// <summary>
    /// Sequence numbers are fixed per call site. Loop bodies reuse the same numbers on each pass,
    /// and no keys are set, so the renderer's diff matches repeated items by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal show fiscal-correction-modal");
        // A click on the overlay outside the card closes the panel.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "modal-card fiscal-correction-panel");
        // Stops clicks inside the card from bubbling to the overlay, which would otherwise close
        // the panel on any interaction. The same rule protects the confirmation dialog, because it
        // is rendered inside this section.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "modal-top");
        builder.OpenElement(8, "div");
        builder.OpenElement(9, "h3");
        builder.AddContent(10, "Correção da ");
        builder.AddContent(11, DocumentName);
        builder.OpenComponent<PdvHelpButton>(12);
        builder.AddComponentParameter(13, "Topic", "correcao-fiscal");
        builder.AddComponentParameter(14, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(15, "p");
        builder.AddContent(16, "Venda #");
        // Pads the sale number to six digits, so 42 becomes "000042". The total is formatted as
        // currency in the current culture.
        builder.AddContent(17, Sale.SaleNumber.ToString("000000"));
        builder.AddContent(18, " · Série ");
        builder.AddContent(19, Document.Series);
        builder.AddContent(20, ", nº ");
        builder.AddContent(21, Document.Number);
        builder.AddContent(22, " · ");
        builder.AddContent(23, Sale.Total.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "close");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "disabled", Busy);
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(29, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "fiscal-correction-alert");
        builder.OpenElement(32, "strong");
        builder.AddContent(33, "Retorno atual: ");
        builder.AddContent(34, StatusName(Document.Status));
        builder.CloseElement();
        builder.OpenElement(35, "span");
        builder.AddContent(36, ErrorText(Document));
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(37, "p");
            builder.AddAttribute(38, "class", "fiscal-correction-message");
            builder.AddContent(39, Message);
            builder.CloseElement();
        }

        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "fiscal-correction-body");

        builder.OpenElement(42, "details");
        builder.AddAttribute(43, "class", "fiscal-editor-section fiscal-collapsible");
        // Static HTML with no bound values, added as a single markup frame.
        builder.AddMarkupContent(44, "<summary class=\"fiscal-editor-heading\"><div><h4>Identificação</h4><p>A identidade fiscal da nota permanece protegida.</p></div></summary>");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "fiscal-editor-grid fiscal-editor-identification");
        // The operation nature is the only editable identification field. Model, series, number
        // and environment are displayed read-only.
        TextInput(builder, 47, "Natureza da operação", "60", Draft.NatureOperation, value => Draft.NatureOperation = value);
        ReadOnlyInput(builder, 48, "Modelo", Document.DocumentType == "nfe" ? "NF-e 55" : "NFC-e 65");
        ReadOnlyInput(builder, 49, "Série", Document.Series);
        ReadOnlyInput(builder, 50, "Número", Document.Number);
        ReadOnlyInput(builder, 51, "Ambiente", EnvironmentName);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "details");
        builder.AddAttribute(53, "class", "fiscal-editor-section fiscal-collapsible");
        // Added as a valueless attribute, so this section starts expanded while the other sections
        // start collapsed.
        builder.AddAttribute(54, "open");
        builder.OpenElement(55, "summary");
        builder.AddAttribute(56, "class", "fiscal-editor-heading");
        builder.AddMarkupContent(57, "<div><h4>Produtos e tributação</h4><p>Abra o item e o grupo (Produto, ICMS, PIS...) para corrigir os campos do XML.</p></div>");
        builder.OpenElement(58, "span");
        builder.AddContent(59, Draft.Items.Count);
        builder.AddContent(60, " item(ns)");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "fiscal-item-list");
        for (var index = 0; index < Draft.Items.Count; index++)
        {
            var item = Draft.Items[index];
            builder.OpenElement(63, "details");
            builder.AddAttribute(64, "class", "fiscal-item-editor");
            // A boolean attribute is emitted only when it is true, so only the first item starts
            // expanded.
            builder.AddAttribute(65, "open", index == 0);
            builder.OpenElement(66, "summary");
            builder.OpenElement(67, "span");
            builder.OpenElement(68, "strong");
            // The one-based position is padded to two digits: the first item shows "01", the
            // twelfth "12" and the hundredth "100".
            builder.AddContent(69, (index + 1).ToString("00"));
            builder.AddContent(70, " · ");
            builder.AddContent(71, item.Name);
            builder.CloseElement();
            builder.OpenElement(72, "small");
            // Drops trailing zeros and keeps at most three decimals, so 2.5 shows "2.5", 1 shows
            // "1" and 0.1234 shows "0.123".
            builder.AddContent(73, item.Quantity.ToString("0.###"));
            builder.AddContent(74, " × ");
            builder.AddContent(75, item.UnitPrice.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(76, "b");
            builder.AddContent(77, item.Total.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "fiscal-item-commercial");
            // Editing the fiscal description changes item.Name, which is also the caption in this
            // item's summary. Quantity and unit price cannot be edited here.
            TextInput(builder, 80, "Descrição fiscal", "120", item.Name, value => item.Name = value);
            TextInput(builder, 81, "EAN/GTIN", "14", item.Ean, value => item.Ean = value);
            ReadOnlyInput(builder, 82, "Quantidade", item.Quantity.ToString("0.###"));
            ReadOnlyInput(builder, 83, "Valor unitário", item.UnitPrice.ToString("0.00"));
            builder.CloseElement();

            // Groups arrive in the fixed order produced by Groups, with each group's fields sorted
            // by key.
            foreach (var group in Groups(item))
            {
                builder.OpenElement(84, "details");
                builder.AddAttribute(85, "class", "fiscal-field-group");
                builder.OpenElement(86, "summary");
                builder.OpenElement(87, "h5");
                builder.AddContent(88, group.Key);
                builder.CloseElement();
                builder.OpenElement(89, "small");
                // Count enumerates the grouping to show how many fields it holds.
                builder.AddContent(90, group.Count());
                builder.AddContent(91, " campo(s)");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "fiscal-dynamic-grid");
                foreach (var field in group)
                {
                    builder.OpenElement(94, "label");
                    builder.AddAttribute(95, "class", FieldSize(field.Key));
                    builder.OpenElement(96, "span");
                    builder.AddContent(97, Label(field.Key));
                    builder.CloseElement();
                    builder.OpenElement(98, "input");
                    builder.AddAttribute(99, "value", field.Value);
                    // Writes the raw text into the field when the input's change event fires. A
                    // null event value is stored as an empty string, and no length limit or
                    // parsing applies to these dynamic fields.
                    builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => field.Value = e.Value?.ToString() ?? string.Empty));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(101, "details");
        builder.AddAttribute(102, "class", "fiscal-editor-section fiscal-collapsible");
        builder.OpenElement(103, "summary");
        builder.AddAttribute(104, "class", "fiscal-editor-heading");
        builder.AddMarkupContent(105, "<div><h4>Formas de pagamento</h4><p>O total recebido e o troco são enviados no XML.</p></div>");
        builder.OpenElement(106, "span");
        builder.AddContent(107, "Recebido ");
        builder.AddContent(108, ReceivedTotal.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "fiscal-payment-editor");
        // Each payment row binds directly to its payment object, so the amount typed here feeds
        // ReceivedTotal and Change.
        foreach (var payment in Draft.Payments)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "fiscal-payment-row");
            TextInput(builder, 113, "Descrição", null, payment.Name, value => payment.Name = value);
            TextInput(builder, 114, "Código SEFAZ", "2", payment.FiscalCode, value => payment.FiscalCode = value);
            builder.OpenElement(115, "label");
            builder.OpenElement(116, "span");
            builder.AddContent(117, "Valor recebido");
            builder.CloseElement();
            builder.OpenElement(118, "input");
            builder.AddAttribute(119, "type", "number");
            builder.AddAttribute(120, "step", "0.01");
            builder.AddAttribute(121, "min", "0");
            // Uses the invariant culture for both display and parsing, so the number input always
            // exchanges values with a dot as the decimal separator, whatever the UI culture.
            builder.AddAttribute(122, "value", BindConverter.FormatValue(payment.Amount, CultureInfo.InvariantCulture));
            builder.AddAttribute(123, "onchange", EventCallback.Factory.CreateBinder(this, value => payment.Amount = value, payment.Amount, CultureInfo.InvariantCulture));
            // Marks the change handler as the updater of "value", so the renderer keeps the DOM
            // value and the bound amount in step.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "fiscal-payment-totals");
        // Each label ends with a space because the amount is rendered right after it inside the
        // same span.
        TotalLine(builder, 126, "Total da venda ", Sale.Total);
        TotalLine(builder, 127, "Total recebido ", ReceivedTotal);
        TotalLine(builder, 128, "Troco ", Change);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The history block is skipped entirely when there are no attempts.
        if (Attempts.Count > 0)
        {
            builder.OpenElement(129, "details");
            builder.AddAttribute(130, "class", "fiscal-editor-section fiscal-collapsible");
            builder.OpenElement(131, "summary");
            builder.AddAttribute(132, "class", "fiscal-editor-heading");
            builder.AddMarkupContent(133, "<div><h4>Histórico de tentativas</h4><p>Cada retorno e XML permanece registrado.</p></div>");
            builder.OpenElement(134, "span");
            builder.AddContent(135, Attempts.Count);
            builder.AddContent(136, " tentativa(s)");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(137, "div");
            builder.AddAttribute(138, "class", "fiscal-attempt-list");
            foreach (var attempt in Attempts)
            {
                builder.OpenElement(139, "article");
                builder.OpenElement(140, "time");
                // Converts the attempt's timestamp to the local time zone of the process running
                // the component before formatting it as day/month/year.
                builder.AddContent(141, attempt.CreatedAt.LocalDateTime.ToString("dd/MM/yyyy HH:mm:ss"));
                builder.CloseElement();
                builder.OpenElement(142, "strong");
                builder.AddContent(143, StatusName(attempt.Status));
                builder.AddContent(144, " ");
                // Adds the "· code" suffix only when the attempt carries an error code.
                builder.AddContent(145, !string.IsNullOrWhiteSpace(attempt.ErrorCode) ? "· " + attempt.ErrorCode : "");
                builder.CloseElement();
                builder.OpenElement(146, "span");
                builder.AddContent(147, attempt.ErrorMessage);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(148, "footer");
        builder.AddAttribute(149, "class", "fiscal-correction-footer");
        builder.OpenElement(150, "button");
        builder.AddAttribute(151, "class", "btn-light");
        builder.AddAttribute(152, "type", "button");
        builder.AddAttribute(153, "disabled", Busy);
        builder.AddAttribute(154, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(155, "Cancelar");
        builder.CloseElement();
        builder.OpenElement(156, "div");
        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "class", "btn-light");
        builder.AddAttribute(159, "type", "button");
        builder.AddAttribute(160, "disabled", Busy);
        // Passes the live Draft instance, so the parent validates exactly what is on screen.
        // Nothing is copied or reset here.
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnValidate.InvokeAsync(Draft)));
        builder.AddContent(162, "Validar correções");
        builder.CloseElement();
        builder.OpenElement(163, "button");
        builder.AddAttribute(164, "class", "btn-light");
        builder.AddAttribute(165, "type", "button");
        builder.AddAttribute(166, "disabled", Busy);
        builder.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSave.InvokeAsync(Draft)));
        builder.AddContent(168, "Salvar rascunho");
        builder.CloseElement();
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "class", "btn-brand");
        builder.AddAttribute(171, "type", "button");
        builder.AddAttribute(172, "disabled", Busy);
        // Only opens the confirmation dialog. The retransmit callback is reached solely through
        // the dialog's confirm button.
        builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmOpen = true));
        builder.AddContent(174, "Salvar e retransmitir");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (ConfirmOpen)
        {
            builder.OpenElement(175, "div");
            builder.AddAttribute(176, "class", "fiscal-confirm-backdrop");
            // Clicking the dim area around the confirmation card cancels the dialog without
            // closing the whole panel.
            builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmOpen = false));
            builder.OpenElement(178, "section");
            builder.AddAttribute(179, "class", "fiscal-confirm-card");
            builder.AddAttribute(180, "role", "alertdialog");
            builder.AddAttribute(181, "aria-modal", "true");
            // Keeps clicks on the card from reaching its backdrop, which would dismiss the dialog.
            builder.AddEventStopPropagationAttribute(182, "onclick", true);
            builder.AddMarkupContent(183, "<h4>Confirmar retransmissão</h4>");
            builder.OpenElement(184, "p");
            builder.AddContent(185, "Deseja retransmitir a ");
            builder.AddContent(186, DocumentName);
            builder.AddContent(187, " série ");
            builder.AddContent(188, Document.Series);
            builder.AddContent(189, ", nº ");
            builder.AddContent(190, Document.Number);
            builder.AddContent(191, ", no valor de ");
            builder.AddContent(192, Sale.Total.ToString("C2"));
            builder.AddContent(193, "?");
            builder.CloseElement();
            builder.AddMarkupContent(194, "<small>As correções serão salvas e uma nova tentativa será registrada sem apagar o retorno anterior.</small>");
            builder.OpenElement(195, "footer");
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "class", "btn-light");
            builder.AddAttribute(198, "type", "button");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmOpen = false));
            builder.AddContent(200, "Não");
            builder.CloseElement();
            builder.OpenElement(201, "button");
            builder.AddAttribute(202, "class", "btn-brand");
            builder.AddAttribute(203, "type", "button");
            // The confirm button, like "Não", ignores Busy and stays enabled while the dialog is
            // shown.
            builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmRetransmission));
            builder.AddContent(205, "Sim, retransmitir");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled text input bound to a string through the setter. The region gives the
    /// inner frames their own sequence space, so the small numbers inside do not clash across the
    /// many call sites. A null maxLength leaves out the limit, which is how the payment description
    /// is rendered.
    /// </summary>
    private void TextInput(RenderTreeBuilder builder, int sequence, string label, string? maxLength, string value, Action<string> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.OpenElement(1, "span");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "input");
        if (maxLength is not null) builder.AddAttribute(4, "maxlength", maxLength);
        builder.AddAttribute(5, "value", BindConverter.FormatValue(value));
        // The binder calls the setter with the new text on change, and the following
        // SetUpdatesAttributeName ties that event to the "value" attribute.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders a labelled input marked readonly with no change handler, so the shown value cannot
    /// flow back into any model.
    /// </summary>
    private static void ReadOnlyInput(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "label");
        builder.OpenElement(1, "span");
        builder.AddContent(2, label);
        builder.CloseElement();
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "value", value);
        builder.AddAttribute(5, "readonly");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders one label and amount pair in its own region, with the amount formatted as currency
    /// in the current culture.
    /// </summary>
    private static void TotalLine(RenderTreeBuilder builder, int sequence, string label, decimal value)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddContent(1, label);
        builder.OpenElement(2, "strong");
        builder.AddContent(3, value.ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Closes the dialog before invoking the parent. The re-render after the callback therefore no
    /// longer shows it, and it is already hidden if the callback fails.
    /// </summary>
    private async Task ConfirmRetransmission()
    {
        ConfirmOpen = false;
        await OnRetransmit.InvokeAsync(Draft);
    }

    /// <summary>
    /// Sorts the fields by group rank and then by key before grouping. GroupBy keeps the order in
    /// which each group first appears and the order of elements inside it. As a result the groups
    /// come out as Produto, ICMS, PIS, COFINS, IPI and IBS/CBS, each with keys in ascending order.
    /// </summary>
    private static IEnumerable<IGrouping<string, Models.FiscalCorrectionField>> Groups(Models.FiscalCorrectionItem item)
        => item.Fields
            .OrderBy(x => Order(x.Key))
            .ThenBy(x => x.Key)
            .GroupBy(x => Group(x.Key));

    /// <summary>
    /// Matches prefixes without regard to case. The "ibs" and "cbs" checks need no underscore, so
    /// any key starting with those letters lands in IBS/CBS. Unmatched keys such as "ncm_codigo" or
    /// "regra_nome" fall back to Produto.
    /// </summary>
    private static string Group(string key)
    {
        if (key.StartsWith("icms_", StringComparison.OrdinalIgnoreCase)) return "ICMS";
        if (key.StartsWith("pis_", StringComparison.OrdinalIgnoreCase)) return "PIS";
        if (key.StartsWith("cofins_", StringComparison.OrdinalIgnoreCase)) return "COFINS";
        if (key.StartsWith("ipi_", StringComparison.OrdinalIgnoreCase)) return "IPI";
        if (key.StartsWith("ibs", StringComparison.OrdinalIgnoreCase) || key.StartsWith("cbs", StringComparison.OrdinalIgnoreCase)) return "IBS/CBS";
        return "Produto";
    }

    /// <summary>
    /// Derives the rank from the group name, so IBS/CBS and any future group share the last rank,
    /// 5.
    /// </summary>
    private static int Order(string key) => Group(key) switch
    {
        "Produto" => 0,
        "ICMS" => 1,
        "PIS" => 2,
        "COFINS" => 3,
        "IPI" => 4,
        _ => 5
    };

    /// <summary>
    /// The wide check runs first, so a key containing both "nome" and "codigo" gets "field-wide".
    /// For example, "regra_nome" is wide, "icms_cst" and "ncm_codigo" are compact, and
    /// "icms_aliquota_saida" gets no extra class.
    /// </summary>
    private static string FieldSize(string key) =>
        key.Contains("nome", StringComparison.OrdinalIgnoreCase)
        || key.Contains("informacao", StringComparison.OrdinalIgnoreCase)
        ? "field-wide"
        : key.Contains("codigo", StringComparison.OrdinalIgnoreCase)
          || key.Contains("cst", StringComparison.OrdinalIgnoreCase)
          || key.Contains("csosn", StringComparison.OrdinalIgnoreCase)
            ? "field-compact"
            : "";

    private static string Label(string key)
        => Labels.TryGetValue(key, out var label) ? label : key.Replace('_', ' ');

    /// <summary>
    /// The match is exact and case-sensitive. Any status not listed, including one that differs
    /// only in case, is shown unchanged.
    /// </summary>
    private static string StatusName(string status) => status switch
    {
        "autorizada" => "Autorizada",
        "rejeitada" => "Rejeitada",
        "erro" => "Erro de validação",
        "pendente_ajuste" => "Pendente de ajuste",
        "contingencia_rejeitada" => "Contingência pendente de ajuste",
        "retorno_desconhecido" => "Pendente de situação",
        _ => status
    };

    /// <summary>
    /// Prefixes the message with the code when one is present, so code "123" with message "X"
    /// renders "123: X". With a blank code, only the message is shown.
    /// </summary>
    private static string ErrorText(Models.FiscalDocument document)
        => string.IsNullOrWhiteSpace(document.ErrorCode)
            ? document.ErrorMessage
            : $"{document.ErrorCode}: {document.ErrorMessage}";
}
