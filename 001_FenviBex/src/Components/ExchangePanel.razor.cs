/*
 * Draws a modal Blazor panel where an operator finds a past sale and turns returned items into
 * store credit (partly cash in the CPF mode), or posts a manual credit that needs a supervisor.
 * The parent does all remote work: the panel raises OnLookup or OnSearch with the typed term and
 * gets the outcome back through the Lookup parameter. The operator then picks a sale and
 * quantities, and the panel raises OnConfirm or OnManualCredit with what was gathered. Busy,
 * Locked, Message, Completed and CompletedManual flow back as parameters and decide which of three
 * views BuildRenderTree draws. Form state lives in private fields; OnParametersSet re-derives the
 * selected sale only when a new Lookup instance arrives, and StartNew clears that state before
 * raising OnNew.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

/// <summary>
/// Code-only component: the markup is produced by hand in BuildRenderTree, and every event handler
/// is a private method or lambda that changes fields or invokes a parent callback; Blazor
/// re-renders after each handled event.
/// </summary>
public class ExchangePanel : ComponentBase
{
    /// <summary>
    /// While true, nearly every input and button is disabled and submit buttons read "Enviando…".
    /// The Close button in the header is disabled as well, so the panel cannot be dismissed while a
    /// request is running.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Rendered only under the search form or the manual section, and only when non-empty;
    /// MessageIsError adds the "error" CSS class. The two result views never show it.
    /// </summary>
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public bool MessageIsError { get; set; }
    /// <summary>
    /// Result of the last search. OnParametersSet compares it by reference with shownLookup, so the
    /// sale is re-selected only when the parent passes a new instance; changing the same instance
    /// in place leaves the selection and lines as they were.
    /// </summary>
    [Parameter] public ExchangeLookupResult? Lookup { get; set; }
    /// <summary>
    /// When true, inputs are disabled and the footers replace the confirm button with Discard and
    /// Retry, which only raise OnDiscard and OnRetry and leave the decision to the parent.
    /// </summary>
    [Parameter] public bool Locked { get; set; }
    /// <summary>
    /// When non-null it replaces the whole form with a summary; it is checked before
    /// CompletedManual, so if both are set only this summary shows.
    /// </summary>
    [Parameter] public ExchangeRecord? Completed { get; set; }
    [Parameter] public ManualCreditRecord? CompletedManual { get; set; }
    /// <summary>
    /// Tells how the sale was found; ProofName turns it into text, and ConfirmAsync uses it to
    /// choose the retained value outside the "cpf" mode.
    /// </summary>
    [Parameter] public string Proof { get; set; } = "cpf";
    /// <summary>
    /// The "Saldo do cliente" tile is added to either summary only when this has a value.
    /// </summary>
    [Parameter] public decimal? CompletedBalance { get; set; }
    /// <summary>
    /// Receives false for the normal receipt and true for the store copy, which is offered only
    /// when Completed.CashRefund is above zero.
    /// </summary>
    [Parameter] public EventCallback<bool> OnPrintReceipt { get; set; }
    [Parameter] public EventCallback<string> OnPrintStatement { get; set; }
    /// <summary>
    /// Gates cash refunds: when false, EffectiveCashRefund is zero and the cash input is disabled,
    /// so the whole total becomes credit.
    /// </summary>
    [Parameter] public bool CashAvailable { get; set; }
    /// <summary>
    /// Turns a scanned code into a new line or null. When the parameter itself is null, the
    /// null-conditional call in AddManualProduct also yields null, so every scan shows the
    /// not-found message.
    /// </summary>
    [Parameter] public Func<string, ManualCreditLine?>? FindProduct { get; set; }
    /// <summary>
    /// Raised with the raw Term in the "cpf" mode only; the other search modes raise OnSearch
    /// instead.
    /// </summary>
    [Parameter] public EventCallback<string> OnLookup { get; set; }
    [Parameter] public EventCallback<ExchangeSearchRequest> OnSearch { get; set; }
    [Parameter] public EventCallback<ExchangeConfirmation> OnConfirm { get; set; }
    [Parameter] public EventCallback<ManualCreditRequest> OnManualCredit { get; set; }
    [Parameter] public EventCallback OnRetry { get; set; }
    [Parameter] public EventCallback OnDiscard { get; set; }
    [Parameter] public EventCallback OnNew { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// pt-BR culture used for every parse and format here, so decimals use a comma and thousands a
    /// dot: "1.234,5" parses as 1234.5 and money prints with the real sign.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Br = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The four choices drawn as mode buttons. Key becomes Mode; only "cpf", "name" and "manual"
    /// get special handling, so "code" takes the default branch of every Mode switch.
    /// </summary>
    private static readonly (string Key, string Text, string Help)[] Modes =
    [
        ("cpf", "CPF da venda", "Nota com CPF/CNPJ"),
        ("code", "Cupom de troca / etiqueta", "Bipe o cupom ou a peça"),
        ("name", "Nome do comprador", "Sem nota e sem cupom"),
        ("manual", "Sem comprovante", "Crédito manual com supervisor"),
    ];

    /// <summary>
    /// Starts at "cpf", the first entry in Modes, and changes only through SelectMode.
    /// </summary>
    private string Mode = "cpf";
    /// <summary>
    /// Search text bound on every keystroke so TermValid and the submit button react while typing.
    /// </summary>
    private string Term = "";
    /// <summary>
    /// Document that receives the credit; one field serves both the manual section and the non-CPF
    /// exchange options, and SelectMode does not clear it.
    /// </summary>
    private string CreditDocument = "";
    /// <summary>
    /// Either "cupom" or "produto", set by the two radio buttons; it is sent only when Mode is
    /// "cpf".
    /// </summary>
    private string Retained = "cupom";
    private string Note = "";
    /// <summary>
    /// Key from ManualCreditReasons.All; the default "troca_sem_comprovante" is the only reason
    /// that shows the product scanner.
    /// </summary>
    private string ManualReason = "troca_sem_comprovante";
    private string ManualNote = "";
    private string ManualProductCode = "";
    /// <summary>
    /// Not-found text from AddManualProduct; drawn only inside the scanner block and emptied by the
    /// next successful scan.
    /// </summary>
    private string LocalMessage = "";
    /// <summary>
    /// Lines built from scanned products; their priced sum overwrites ManualAmount each time the
    /// list or a quantity changes.
    /// </summary>
    private List<ManualCreditLine> ManualLines = [];
    /// <summary>
    /// Kept between 0 and the Total at entry time; since Total can change afterwards,
    /// EffectiveCashRefund clamps it again.
    /// </summary>
    private decimal CashRefund;
    /// <summary>
    /// Credit for the manual flow, typed by hand or recomputed from ManualLines; the confirm button
    /// stays disabled while it is zero or less.
    /// </summary>
    private decimal ManualAmount;
    /// <summary>
    /// Backing field for SelectedSale; OnParametersSet reads it directly to remember the previous
    /// sale id before replacing it.
    /// </summary>
    private ExchangeSale? selectedSale;
    /// <summary>
    /// One editable line per shown item of the selected sale; rebuilt from scratch by every
    /// SelectedSale assignment.
    /// </summary>
    private List<ExchangeLine> Lines = [];
    /// <summary>
    /// The Lookup instance last handled by OnParametersSet, used only for the reference check
    /// there.
    /// </summary>
    private ExchangeLookupResult? shownLookup;

    /// <summary>
    /// Cash goes back only in the "cpf" mode with an open cash drawer, and never above Total.
    /// Example: CashRefund 50 and Total 30 give 30; in the "name" mode the same values give 0, so
    /// all 30 becomes credit.
    /// </summary>
    private decimal EffectiveCashRefund =>
        Mode == "cpf" && CashAvailable ? Math.Clamp(CashRefund, 0, Total) : 0;

    /// <summary>
    /// Assigning a sale rebuilds Lines. Any quantities and reasons typed before are lost, including
    /// when OnParametersSet re-selects the same sale from a fresh Lookup.
    /// </summary>
    private ExchangeSale? SelectedSale
    {
        get => selectedSale;
        set
        {
            selectedSale = value;
            // The coupon counts only when it points at this same sale; otherwise coupon is null
            // and every item is listed.
            var coupon = Lookup?.Coupon is { } c && c.SaleId == value?.SaleId ? c : null;
            // With a matching coupon only its item appears, preset to quantity 1 (or 0 when
            // nothing is left, via Math.Min). Example: coupon item 2 with 3 available gives one
            // line of quantity 1. Without a coupon all items appear at quantity 0. A null sale
            // gives an empty list.
            Lines = value?.Items
                .Where(x => coupon is null || x.ItemNumber == coupon.ItemNumber)
                .Select(x => new ExchangeLine
                {
                    Item = x,
                    Quantity = coupon is null ? 0 : Math.Min(1, x.AvailableQuantity),
                })
                .ToList() ?? [];
        }
    }

    /// <summary>
    /// "code" and any unknown mode fall to the default coupon or tag label; the placeholder below
    /// follows the same split.
    /// </summary>
    private string SearchLabel => Mode switch
    {
        "cpf" => "CPF/CNPJ que está na venda",
        "name" => "Nome de quem comprou",
        _ => "Código do cupom de troca ou da etiqueta da peça",
    };

    private string SearchPlaceholder => Mode switch
    {
        "cpf" => "Vendas feitas com CPF/CNPJ na nota",
        "name" => "Pelo menos 3 letras do nome",
        _ => "Bipe o cupom de troca (TR...) ou a etiqueta",
    };

    /// <summary>
    /// "cpf" accepts a document whose normalized form has 11 or 14 characters; "name" needs at
    /// least 3 characters after trimming ("Ana" passes, "Al" does not); any other mode needs one
    /// non-blank character.
    /// </summary>
    private bool TermValid => Mode switch
    {
        "cpf" => TerminalSettings.NormalizeDocument(Term).Length is 11 or 14,
        "name" => Term.Trim().Length >= 3,
        _ => Term.Trim().Length > 0,
    };

    /// <summary>
    /// Sum of line totals; lines at quantity 0 add nothing, so Total stays 0 until a quantity is
    /// set.
    /// </summary>
    private decimal Total => Lines.Sum(x => x.Total);

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer's diff can match frames by position;
    /// inside loops each pass reuses the same numbers. New elements need their own unused numbers,
    /// not a renumbering of the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer div is the modal overlay; aria-labelledby points at the h2 given the id
        // "exchange-title" in the header.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdv-cash-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "exchange-title");
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "pdv-cash-panel pdv-exchange-panel");

        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "pdv-cash-head");
        builder.AddMarkupContent(9, "<b class=\"pdv-cash-mark\" aria-hidden=\"true\">⇄</b>");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<span>OPERAÇÃO ONLINE</span>");
        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "id", "exchange-title");
        builder.AddContent(14, "Troca de mercadorias");
        builder.OpenComponent<PdvHelpButton>(15);
        builder.AddComponentParameter(16, "Topic", "troca");
        builder.AddComponentParameter(17, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "<p>Encontre a venda pelo comprovante que o cliente tiver. O valor devolvido vira crédito para a nova compra.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n      ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn-light");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "disabled", Busy);
        // Closing only raises OnClose; the panel keeps its own state and leaves removing itself to
        // the parent.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(25, "Fechar");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pdv-cash-body");

        // Three exclusive views: the exchange summary, the manual-credit summary, or the working
        // form. Completed is tested first.
        if (Completed is not null)
        {
            builder.OpenElement(29, "section");
            builder.AddAttribute(30, "class", "pdv-exchange-done");
            builder.AddMarkupContent(31, "<h3>Troca registrada</h3>\n          ");
            builder.OpenElement(32, "p");
            // Sale number padded to six digits, e.g. 42 shows "Venda #000042 · "; a number of 0 or
            // less omits the prefix.
            builder.AddContent(33, Completed.SaleNumber > 0 ? $"Venda #{Completed.SaleNumber:000000} · " : "");
            builder.AddMarkupContent(34, "Crédito para ");
            builder.AddContent(35, FormatDocument(Completed.CustomerDocument));
            builder.AddContent(36, Completed.CustomerName.Length > 0 ? " · " + Completed.CustomerName : "");
            builder.AddMarkupContent(37, " · ");
            builder.AddContent(38, ProofName(Completed.Proof));
            builder.CloseElement();
            builder.AddMarkupContent(39, "\n          ");

            builder.OpenElement(40, "div");
            builder.OpenElement(41, "article");
            builder.AddMarkupContent(42, "<span>Itens devolvidos</span>");
            builder.OpenElement(43, "strong");
            // Returned quantity in pt-BR with up to three decimals: 1.5 shows "1,5" and 2 shows
            // "2".
            builder.AddContent(44, Completed.Items.Sum(x => x.Quantity).ToString("0.###", Br));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(45, "article");
            builder.AddMarkupContent(46, "<span>Devolvido em dinheiro</span>");
            builder.OpenElement(47, "strong");
            builder.AddContent(48, Money(Completed.CashRefund));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(49, "article");
            builder.AddMarkupContent(50, "<span>Crédito gerado</span>");
            builder.OpenElement(51, "strong");
            // Credit is the difference between total and cash. Example: Total 100 with CashRefund
            // 30 shows 70.
            builder.AddContent(52, Money(Completed.Total - Completed.CashRefund));
            builder.CloseElement();
            builder.CloseElement();
            if (CompletedBalance is { } balance)
            {
                builder.OpenElement(53, "article");
                builder.AddMarkupContent(54, "<span>Saldo do cliente</span>");
                builder.OpenElement(55, "strong");
                builder.AddContent(56, Money(balance));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(57, "\n          ");

            builder.OpenElement(58, "footer");
            builder.OpenElement(59, "button");
            builder.AddAttribute(60, "class", "btn-light");
            builder.AddAttribute(61, "type", "button");
            // False asks for the customer receipt; the store copy button below passes true.
            builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintReceipt.InvokeAsync(false)));
            builder.AddContent(63, "Imprimir comprovante");
            builder.CloseElement();
            // The signed store copy is offered only when cash actually left the drawer.
            if (Completed.CashRefund > 0)
            {
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "btn-light");
                builder.AddAttribute(66, "type", "button");
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintReceipt.InvokeAsync(true)));
                builder.AddContent(68, "Via da loja (assinatura)");
                builder.CloseElement();
            }
            builder.OpenElement(69, "button");
            builder.AddAttribute(70, "class", "btn-light");
            builder.AddAttribute(71, "type", "button");
            // The statement is requested for the document credited by this exchange.
            builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintStatement.InvokeAsync(Completed.CustomerDocument)));
            builder.AddContent(73, "Imprimir extrato");
            builder.CloseElement();
            builder.OpenElement(74, "button");
            builder.AddAttribute(75, "class", "btn-light");
            builder.AddAttribute(76, "type", "button");
            // Clears the form before raising OnNew; see StartNew.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
            builder.AddContent(78, "Nova troca");
            builder.CloseElement();
            builder.OpenElement(79, "button");
            builder.AddAttribute(80, "class", "btn-brand");
            builder.AddAttribute(81, "type", "button");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddContent(83, "Voltar para a venda");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (CompletedManual is not null)
        {
            // Manual-credit summary with the same layout and buttons as the exchange summary, but
            // no cash tile and no store copy.
            builder.OpenElement(84, "section");
            builder.AddAttribute(85, "class", "pdv-exchange-done");
            builder.AddMarkupContent(86, "<h3>Crédito manual lançado</h3>\n          ");
            builder.OpenElement(87, "p");
            builder.AddMarkupContent(88, "Crédito para ");
            builder.AddContent(89, FormatDocument(CompletedManual.CustomerDocument));
            builder.AddMarkupContent(90, " · ");
            // Reason key turned into its display name by ManualCreditReasons.Name.
            builder.AddContent(91, ManualCreditReasons.Name(CompletedManual.Reason));
            builder.AddMarkupContent(92, " · autorizado por ");
            builder.AddContent(93, CompletedManual.AuthorizerName);
            builder.CloseElement();
            builder.AddMarkupContent(94, "\n          ");

            builder.OpenElement(95, "div");
            builder.OpenElement(96, "article");
            builder.AddMarkupContent(97, "<span>Peças devolvidas</span>");
            builder.OpenElement(98, "strong");
            builder.AddContent(99, CompletedManual.Items.Sum(x => x.Quantity).ToString("0.###", Br));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(100, "article");
            builder.AddMarkupContent(101, "<span>Crédito gerado</span>");
            builder.OpenElement(102, "strong");
            builder.AddContent(103, Money(CompletedManual.Amount));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(104, "article");
            builder.AddMarkupContent(105, "<span>Motivo</span>");
            builder.OpenElement(106, "strong");
            // The operator's justification is shown under the "Motivo" heading.
            builder.AddContent(107, CompletedManual.Note);
            builder.CloseElement();
            builder.CloseElement();
            if (CompletedBalance is { } balance)
            {
                builder.OpenElement(108, "article");
                builder.AddMarkupContent(109, "<span>Saldo do cliente</span>");
                builder.OpenElement(110, "strong");
                builder.AddContent(111, Money(balance));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(112, "\n          ");

            builder.OpenElement(113, "footer");
            builder.OpenElement(114, "button");
            builder.AddAttribute(115, "class", "btn-light");
            builder.AddAttribute(116, "type", "button");
            builder.AddAttribute(117, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintReceipt.InvokeAsync(false)));
            builder.AddContent(118, "Imprimir comprovante");
            builder.CloseElement();
            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "class", "btn-light");
            builder.AddAttribute(121, "type", "button");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintStatement.InvokeAsync(CompletedManual.CustomerDocument)));
            builder.AddContent(123, "Imprimir extrato");
            builder.CloseElement();
            builder.OpenElement(124, "button");
            builder.AddAttribute(125, "class", "btn-light");
            builder.AddAttribute(126, "type", "button");
            builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNew));
            builder.AddContent(128, "Nova troca");
            builder.CloseElement();
            builder.OpenElement(129, "button");
            builder.AddAttribute(130, "class", "btn-brand");
            builder.AddAttribute(131, "type", "button");
            builder.AddAttribute(132, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
            builder.AddContent(133, "Voltar para a venda");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(134, "nav");
            builder.AddAttribute(135, "class", "pdv-exchange-modes");
            builder.AddAttribute(136, "aria-label", "Comprovante da troca");
            // One button per mode. The foreach variable is fresh on every pass, so each lambda
            // selects its own key.
            foreach (var mode in Modes)
            {
                builder.OpenElement(137, "button");
                builder.AddAttribute(138, "type", "button");
                builder.AddAttribute(139, "class", Mode == mode.Key ? "active" : "");
                // Modes cannot change while a request runs or a submission is held for retry.
                builder.AddAttribute(140, "disabled", Busy || Locked);
                builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectMode(mode.Key)));
                builder.OpenElement(142, "strong");
                builder.AddContent(143, mode.Text);
                builder.CloseElement();
                builder.OpenElement(144, "small");
                builder.AddContent(145, mode.Help);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The manual mode shows its own section instead of the search form and never calls
            // LookupAsync.
            if (Mode == "manual")
            {
                builder.OpenElement(146, "section");
                builder.AddAttribute(147, "class", "pdv-exchange-items pdv-exchange-manual");
                builder.AddMarkupContent(148, "<header><div><h3>Crédito manual</h3><p>Sem nota, cupom, etiqueta nem nome do comprador; também para cortesia ou promoção. Exige liberação do supervisor e fica no histórico da retaguarda.</p></div></header>\n            ");

                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "pdv-exchange-manual-fields");
                builder.OpenElement(151, "label");
                builder.AddMarkupContent(152, "CPF/CNPJ de quem recebe o crédito");
                builder.OpenElement(153, "input");
                builder.AddAttribute(154, "type", "text");
                builder.AddAttribute(155, "inputmode", "numeric");
                builder.AddAttribute(156, "maxlength", "18");
                builder.AddAttribute(157, "disabled", Busy || Locked);
                // Bound with oninput, like Term; SetUpdatesAttributeName below tells the renderer
                // this handler updates "value".
                builder.AddAttribute(158, "value", BindConverter.FormatValue(CreditDocument));
                builder.AddAttribute(159, "oninput", EventCallback.Factory.CreateBinder(this, value => CreditDocument = value, CreditDocument));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(160, "\n              ");
                builder.OpenElement(161, "label");
                builder.AddContent(162, "Motivo");
                builder.OpenElement(163, "select");
                builder.AddAttribute(164, "value", ManualReason);
                builder.AddAttribute(165, "disabled", Busy || Locked);
                // Goes through SetManualReason so unknown values fall back to the default and
                // lines are dropped for other reasons.
                builder.AddAttribute(166, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetManualReason(e.Value?.ToString())));
                foreach (var (key, name) in ManualCreditReasons.All)
                {
                    builder.OpenElement(167, "option");
                    builder.AddAttribute(168, "value", key);
                    builder.AddContent(169, name);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(170, "\n              ");
                builder.OpenElement(171, "label");
                builder.AddMarkupContent(172, "Valor do crédito");
                builder.OpenElement(173, "input");
                builder.AddAttribute(174, "type", "text");
                builder.AddAttribute(175, "inputmode", "decimal");
                // Blank when zero so the placeholder shows; a typed value is parsed on change by
                // ParseMoney and is overwritten by the next scan, quantity edit or removal of a
                // line.
                builder.AddAttribute(176, "value", ManualAmount > 0 ? ManualAmount.ToString("0.00", Br) : "");
                builder.AddAttribute(177, "disabled", Busy || Locked);
                builder.AddAttribute(178, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ManualAmount = ParseMoney(e.Value?.ToString())));
                builder.AddAttribute(179, "placeholder", "0,00");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Returned pieces can be scanned only for the default reason; SetManualReason
                // empties ManualLines when another reason is chosen.
                if (ManualReason == "troca_sem_comprovante")
                {
                    builder.OpenElement(180, "form");
                    builder.AddAttribute(181, "class", "pdv-exchange-search");
                    // Pressing Enter in the code field submits the form and runs AddManualProduct.
                    builder.AddAttribute(182, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, AddManualProduct));
                    builder.OpenElement(183, "label");
                    builder.AddMarkupContent(184, "Peça devolvida (opcional)");
                    builder.OpenElement(185, "input");
                    builder.AddAttribute(186, "type", "text");
                    builder.AddAttribute(187, "disabled", Busy || Locked);
                    builder.AddAttribute(188, "placeholder", "Bipe a etiqueta para devolver a peça ao estoque");
                    builder.AddAttribute(189, "value", BindConverter.FormatValue(ManualProductCode));
                    builder.AddAttribute(190, "oninput", EventCallback.Factory.CreateBinder(this, value => ManualProductCode = value, ManualProductCode));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(191, "\n                ");
                    builder.OpenElement(192, "button");
                    builder.AddAttribute(193, "class", "btn-light");
                    builder.AddAttribute(194, "type", "submit");
                    // Disabled while the code is blank after trimming, so the button never looks
                    // up an empty code.
                    builder.AddAttribute(195, "disabled", Busy || Locked || ManualProductCode.Trim().Length == 0);
                    builder.AddMarkupContent(196, "Incluir peça");
                    builder.CloseElement();
                    builder.CloseElement();

                    // LocalMessage appears only in this scanner block, always styled as an error.
                    if (LocalMessage.Length > 0)
                    {
                        builder.OpenElement(197, "div");
                        builder.AddAttribute(198, "class", "pdv-exchange-message error");
                        builder.AddContent(199, LocalMessage);
                        builder.CloseElement();
                    }

                    // Each lambda captures its own line object, so edits and removal act on that
                    // exact instance.
                    foreach (var line in ManualLines)
                    {
                        builder.OpenElement(200, "div");
                        builder.AddAttribute(201, "class", "pdv-exchange-grid pdv-exchange-manual-line");
                        builder.OpenElement(202, "span");
                        builder.OpenElement(203, "strong");
                        builder.AddContent(204, line.Name);
                        builder.CloseElement();
                        builder.OpenElement(205, "small");
                        builder.AddMarkupContent(206, "Preço atual ");
                        builder.AddContent(207, Money(line.UnitPrice));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(208, "\n                  ");
                        builder.OpenElement(209, "span");
                        builder.AddAttribute(210, "data-label", "Quantidade");
                        builder.OpenElement(211, "input");
                        builder.AddAttribute(212, "type", "text");
                        builder.AddAttribute(213, "inputmode", "decimal");
                        builder.AddAttribute(214, "value", line.Quantity.ToString("0.###", Br));
                        builder.AddAttribute(215, "disabled", Busy || Locked);
                        // SetManualQuantity parses the text and recomputes ManualAmount from every
                        // line.
                        builder.AddAttribute(216, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetManualQuantity(line, e.Value?.ToString())));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(217, "\n                  ");
                        builder.OpenElement(218, "span");
                        builder.AddAttribute(219, "data-label", "Motivo");
                        builder.OpenElement(220, "select");
                        builder.AddAttribute(221, "value", line.Reason);
                        builder.AddAttribute(222, "disabled", Busy || Locked);
                        // Any value other than "defeito" is stored as "desistencia", so the line
                        // reason is always one of the two.
                        builder.AddAttribute(223, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Reason = e.Value?.ToString() == "defeito" ? "defeito" : "desistencia"));
                        builder.OpenElement(224, "option");
                        builder.AddAttribute(225, "value", "desistencia");
                        builder.AddContent(226, ExchangeReasons.Name("desistencia"));
                        builder.CloseElement();
                        builder.OpenElement(227, "option");
                        builder.AddAttribute(228, "value", "defeito");
                        builder.AddContent(229, ExchangeReasons.Name("defeito"));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(230, "\n                  ");
                        builder.OpenElement(231, "span");
                        builder.OpenElement(232, "button");
                        builder.AddAttribute(233, "class", "btn-light");
                        builder.AddAttribute(234, "type", "button");
                        builder.AddAttribute(235, "disabled", Busy || Locked);
                        builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveManualLine(line)));
                        builder.AddContent(237, "Remover");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }

                // The justification is bound on change, so its value is taken when the textarea
                // fires its change event, not on each keystroke.
                builder.OpenElement(238, "div");
                builder.AddAttribute(239, "class", "pdv-exchange-options pdv-exchange-options-single");
                builder.OpenElement(240, "label");
                builder.AddMarkupContent(241, "Justificativa (obrigatória)");
                builder.OpenElement(242, "textarea");
                builder.AddAttribute(243, "rows", "2");
                builder.AddAttribute(244, "maxlength", "300");
                builder.AddAttribute(245, "disabled", Busy || Locked);
                builder.AddAttribute(246, "placeholder", "Ex.: cliente sem nota e sem nome do comprador; peça com etiqueta da loja");
                builder.AddAttribute(247, "value", BindConverter.FormatValue(ManualNote));
                builder.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, value => ManualNote = value, ManualNote));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // Parent feedback is shown in this manual branch as well as under the search form.
                if (Message.Length > 0)
                {
                    builder.OpenElement(249, "div");
                    builder.AddAttribute(250, "class", "pdv-exchange-message " + (MessageIsError ? "error" : ""));
                    builder.AddContent(251, Message);
                    builder.CloseElement();
                }

                builder.OpenElement(252, "footer");
                builder.OpenElement(253, "div");
                builder.AddMarkupContent(254, "<small>Crédito para o cliente</small>");
                builder.OpenElement(255, "strong");
                // The manual footer shows the credit that will be requested, ManualAmount.
                builder.AddContent(256, Money(ManualAmount));
                builder.CloseElement();
                builder.CloseElement();
                // While locked, only Discard or Retry are offered; the confirm path comes back
                // once the parent clears Locked.
                if (Locked)
                {
                    builder.OpenElement(257, "button");
                    builder.AddAttribute(258, "class", "btn-light");
                    builder.AddAttribute(259, "type", "button");
                    builder.AddAttribute(260, "disabled", Busy);
                    builder.AddAttribute(261, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDiscard));
                    builder.AddContent(262, "Descartar");
                    builder.CloseElement();
                    builder.AddMarkupContent(263, "\n                ");
                    builder.OpenElement(264, "button");
                    builder.AddAttribute(265, "class", "btn-brand");
                    builder.AddAttribute(266, "type", "button");
                    builder.AddAttribute(267, "disabled", Busy);
                    builder.AddAttribute(268, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
                    builder.AddContent(269, Busy ? "Enviando…" : "Tentar enviar novamente");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(270, "button");
                    builder.AddAttribute(271, "class", "btn-brand");
                    builder.AddAttribute(272, "type", "button");
                    // Disabled until a positive amount exists, whether typed or summed from
                    // scanned lines.
                    builder.AddAttribute(273, "disabled", Busy || ManualAmount <= 0);
                    builder.AddAttribute(274, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmManualAsync));
                    builder.AddContent(275, Busy ? "Enviando…" : "Pedir liberação e lançar");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(276, "form");
                builder.AddAttribute(277, "class", "pdv-exchange-search");
                // Submitting runs LookupAsync, which checks TermValid again in case Enter is
                // pressed while the button is disabled.
                builder.AddAttribute(278, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, LookupAsync));
                builder.OpenElement(279, "label");
                builder.AddContent(280, SearchLabel);
                builder.OpenElement(281, "input");
                builder.AddAttribute(282, "type", "text");
                // Numeric keypad only for "cpf"; a limit of 18 characters fits a 14-digit document
                // with its dots, slash and dash.
                builder.AddAttribute(283, "inputmode", Mode == "name" ? "text" : Mode == "cpf" ? "numeric" : "text");
                builder.AddAttribute(284, "maxlength", Mode == "name" ? 80 : Mode == "cpf" ? 18 : 40);
                builder.AddAttribute(285, "disabled", Busy || Locked);
                builder.AddAttribute(286, "placeholder", SearchPlaceholder);
                builder.AddAttribute(287, "value", BindConverter.FormatValue(Term));
                builder.AddAttribute(288, "oninput", EventCallback.Factory.CreateBinder(this, value => Term = value, Term));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(289, "\n            ");
                builder.OpenElement(290, "button");
                builder.AddAttribute(291, "class", "btn-brand");
                builder.AddAttribute(292, "type", "submit");
                builder.AddAttribute(293, "disabled", Busy || Locked || !TermValid);
                // "Consultando…" appears only for the first search, while Busy and no Lookup has
                // arrived yet.
                builder.AddContent(294, Busy && Lookup is null ? "Consultando…" : "Buscar vendas");
                builder.CloseElement();
                builder.CloseElement();

                if (Message.Length > 0)
                {
                    builder.OpenElement(295, "div");
                    builder.AddAttribute(296, "class", "pdv-exchange-message " + (MessageIsError ? "error" : ""));
                    builder.AddContent(297, Message);
                    builder.CloseElement();
                }

                // Everything below depends on a search result; with Lookup null only the form and
                // the message are shown.
                if (Lookup is not null)
                {
                    // The customer card appears only when the search was by document, since
                    // Lookup.Document and the credit balance belong to that mode.
                    if (Mode == "cpf")
                    {
                        builder.OpenElement(298, "div");
                        builder.AddAttribute(299, "class", "pdv-exchange-customer");
                        builder.OpenElement(300, "div");
                        builder.AddMarkupContent(301, "<small>Cliente</small>");
                        builder.OpenElement(302, "strong");
                        // Falls back to "Sem cadastro" when there is no customer or the name is
                        // empty.
                        builder.AddContent(303, Lookup.Customer?.Name is { Length: > 0 } customerName ? customerName : "Sem cadastro");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(304, "div");
                        builder.AddMarkupContent(305, "<small>Documento</small>");
                        builder.OpenElement(306, "strong");
                        builder.AddContent(307, FormatDocument(Lookup.Document));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(308, "div");
                        builder.AddAttribute(309, "class", "pdv-exchange-balance");
                        builder.OpenElement(310, "span");
                        builder.AddMarkupContent(311, "<small>Crédito disponível</small>");
                        builder.OpenElement(312, "strong");
                        builder.AddContent(313, Money(Lookup.CreditBalance));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.OpenElement(314, "button");
                        builder.AddAttribute(315, "class", "btn-light");
                        builder.AddAttribute(316, "type", "button");
                        builder.AddAttribute(317, "disabled", Busy);
                        builder.AddAttribute(318, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintStatement.InvokeAsync(Lookup.Document)));
                        builder.AddContent(319, "Imprimir extrato");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.CloseElement();
                    }

                    // An empty sale list shows a fixed notice instead of the sale picker.
                    if (Lookup.Sales.Count == 0)
                    {
                        builder.AddMarkupContent(320, "<div class=\"pdv-cash-empty\">Nenhuma venda com itens disponíveis para troca.</div>");
                    }
                    else if (SelectedSale is null)
                    {
                        builder.OpenElement(321, "section");
                        builder.AddAttribute(322, "class", "pdv-exchange-sales");
                        builder.AddMarkupContent(323, "<h3>Escolha a venda</h3>");
                        // Sale picker, shown until a sale is chosen; each button captures its own
                        // sale and passes it to SelectSale.
                        foreach (var sale in Lookup.Sales)
                        {
                            // A sale whose items add up to zero or less available is shown but
                            // cannot be chosen.
                            var available = sale.Items.Sum(x => x.AvailableQuantity);
                            builder.OpenElement(324, "button");
                            builder.AddAttribute(325, "type", "button");
                            builder.AddAttribute(326, "disabled", available <= 0);
                            builder.AddAttribute(327, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectSale(sale)));
                            builder.OpenElement(328, "div");
                            builder.OpenElement(329, "strong");
                            builder.AddContent(330, "Venda #");
                            builder.AddContent(331, sale.SaleNumber.ToString("000000"));
                            builder.AddContent(332, sale.CustomerName.Length > 0 ? " · " + sale.CustomerName : "");
                            builder.CloseElement();
                            builder.OpenElement(333, "span");
                            builder.AddContent(334, FormatDate(sale.Date));
                            builder.AddMarkupContent(335, " · ");
                            builder.AddContent(336, sale.BranchName);
                            builder.AddContent(337, sale.TerminalNumber.Length > 0 ? " · Caixa " + sale.TerminalNumber : "");
                            builder.AddMarkupContent(338, " · ");
                            builder.AddContent(339, sale.DocumentName.Length > 0 ? sale.DocumentName : "Documento não fiscal");
                            builder.CloseElement();
                            builder.OpenElement(340, "span");
                            // SaleItemsSummary lists at most three item names plus a count of the
                            // rest.
                            builder.AddContent(341, SaleItemsSummary(sale));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.OpenElement(342, "b");
                            builder.AddContent(343, Money(sale.Total));
                            builder.CloseElement();
                            builder.OpenElement(344, "small");
                            // Shows the item count, or "Tudo já devolvido" when nothing is left to
                            // return.
                            builder.AddContent(345, available <= 0 ? "Tudo já devolvido" : $"{sale.Items.Count} item(ns)");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        // Item editor for the chosen sale: one grid row per entry in Lines, then
                        // options and the footer.
                        builder.OpenElement(346, "section");
                        builder.AddAttribute(347, "class", "pdv-exchange-items");
                        builder.OpenElement(348, "header");
                        builder.OpenElement(349, "div");
                        builder.OpenElement(350, "h3");
                        builder.AddContent(351, "Venda #");
                        builder.AddContent(352, SelectedSale.SaleNumber.ToString("000000"));
                        builder.CloseElement();
                        builder.OpenElement(353, "p");
                        builder.AddContent(354, FormatDate(SelectedSale.Date));
                        builder.AddMarkupContent(355, " · ");
                        builder.AddContent(356, SelectedSale.BranchName);
                        builder.AddContent(357, SelectedSale.TerminalNumber.Length > 0 ? " · Caixa " + SelectedSale.TerminalNumber : "");
                        builder.AddMarkupContent(358, " · ");
                        // Shows how the sale was found, from the Proof parameter.
                        builder.AddContent(359, ProofName(Proof));
                        builder.CloseElement();
                        builder.CloseElement();
                        // With a coupon the sale is fixed by the coupon itself, so "Trocar de
                        // venda" is hidden.
                        if (Lookup.Coupon is null)
                        {
                            builder.OpenElement(360, "button");
                            builder.AddAttribute(361, "class", "btn-light");
                            builder.AddAttribute(362, "type", "button");
                            builder.AddAttribute(363, "disabled", Busy || Locked);
                            // Setting SelectedSale to null also empties Lines, which returns the
                            // view to the sale picker.
                            builder.AddAttribute(364, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { SelectedSale = null; }));
                            builder.AddContent(365, "Trocar de venda");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(366, "\n                ");
                        builder.AddMarkupContent(367, "<div class=\"pdv-exchange-grid head\"><span>Produto</span><span>Vendido</span><span>Disponível</span><span>Devolver</span><span>Motivo</span><span>Valor pago</span></div>");

                        foreach (var line in Lines)
                        {
                            // Rows with nothing left get the "empty" class and have their quantity
                            // and reason inputs disabled.
                            var empty = line.Item.AvailableQuantity <= 0;
                            builder.OpenElement(368, "div");
                            builder.AddAttribute(369, "class", "pdv-exchange-grid " + (empty ? "empty" : ""));
                            builder.OpenElement(370, "span");
                            builder.OpenElement(371, "strong");
                            builder.AddContent(372, line.Item.Name);
                            builder.CloseElement();
                            builder.OpenElement(373, "small");
                            builder.AddContent(374, line.Item.Code);
                            builder.AddMarkupContent(375, " · ");
                            builder.AddContent(376, Money(line.Item.UnitPaid));
                            builder.AddContent(377, " un.");
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(378, "\n                    ");
                            builder.OpenElement(379, "span");
                            builder.AddAttribute(380, "data-label", "Vendido");
                            builder.AddContent(381, line.Item.Quantity.ToString("0.###", Br));
                            builder.CloseElement();
                            builder.AddMarkupContent(382, "\n                    ");
                            builder.OpenElement(383, "span");
                            builder.AddAttribute(384, "data-label", "Disponível");
                            builder.AddContent(385, line.Item.AvailableQuantity.ToString("0.###", Br));
                            builder.CloseElement();
                            builder.AddMarkupContent(386, "\n                    ");
                            builder.OpenElement(387, "span");
                            builder.AddAttribute(388, "data-label", "Devolver");
                            builder.OpenElement(389, "input");
                            builder.AddAttribute(390, "type", "text");
                            builder.AddAttribute(391, "inputmode", "decimal");
                            // QuantityText leaves the field blank at zero so untouched rows look
                            // empty.
                            builder.AddAttribute(392, "value", QuantityText(line));
                            builder.AddAttribute(393, "disabled", Busy || Locked || empty);
                            // SetQuantity clamps the typed amount to what is still available;
                            // line.Total then follows on the next render.
                            builder.AddAttribute(394, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetQuantity(line, e.Value?.ToString())));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(395, "\n                    ");
                            builder.OpenElement(396, "span");
                            builder.AddAttribute(397, "data-label", "Motivo");
                            builder.OpenElement(398, "select");
                            builder.AddAttribute(399, "value", line.Reason);
                            builder.AddAttribute(400, "disabled", Busy || Locked || empty);
                            builder.AddAttribute(401, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Reason = e.Value?.ToString() == "defeito" ? "defeito" : "desistencia"));
                            builder.OpenElement(402, "option");
                            builder.AddAttribute(403, "value", "desistencia");
                            builder.AddContent(404, ExchangeReasons.Name("desistencia"));
                            builder.CloseElement();
                            builder.OpenElement(405, "option");
                            builder.AddAttribute(406, "value", "defeito");
                            builder.AddContent(407, ExchangeReasons.Name("defeito"));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.AddMarkupContent(408, "\n                    ");
                            builder.OpenElement(409, "span");
                            builder.AddAttribute(410, "data-label", "Valor");
                            builder.OpenElement(411, "b");
                            builder.AddContent(412, Money(line.Total));
                            builder.CloseElement();
                            builder.CloseElement();
                            builder.CloseElement();
                        }

                        builder.OpenElement(413, "div");
                        builder.AddAttribute(414, "class", "pdv-exchange-options");
                        // The "cpf" mode asks what stayed in the store; other modes ask instead
                        // for the document that receives the credit.
                        if (Mode == "cpf")
                        {
                            builder.OpenElement(415, "fieldset");
                            builder.AddAttribute(416, "disabled", Busy || Locked);
                            builder.AddMarkupContent(417, "<legend>Ficou retido na loja</legend>");
                            builder.OpenElement(418, "label");
                            builder.OpenElement(419, "input");
                            builder.AddAttribute(420, "type", "radio");
                            builder.AddAttribute(421, "name", "exchange-retained");
                            builder.AddAttribute(422, "checked", Retained == "cupom");
                            // Each radio sets Retained directly; sharing the name attribute keeps
                            // only one checked in the browser.
                            builder.AddAttribute(423, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { Retained = "cupom"; }));
                            builder.CloseElement();
                            builder.AddContent(424, " Cupom");
                            builder.CloseElement();
                            builder.OpenElement(425, "label");
                            builder.OpenElement(426, "input");
                            builder.AddAttribute(427, "type", "radio");
                            builder.AddAttribute(428, "name", "exchange-retained");
                            builder.AddAttribute(429, "checked", Retained == "produto");
                            builder.AddAttribute(430, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => { Retained = "produto"; }));
                            builder.CloseElement();
                            builder.AddContent(431, " Produto (sem cupom)");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(432, "label");
                            builder.AddMarkupContent(433, "CPF/CNPJ de quem está trocando (recebe o crédito)");
                            builder.OpenElement(434, "input");
                            builder.AddAttribute(435, "type", "text");
                            builder.AddAttribute(436, "inputmode", "numeric");
                            builder.AddAttribute(437, "maxlength", "18");
                            builder.AddAttribute(438, "disabled", Busy || Locked);
                            builder.AddAttribute(439, "value", BindConverter.FormatValue(CreditDocument));
                            builder.AddAttribute(440, "oninput", EventCallback.Factory.CreateBinder(this, value => CreditDocument = value, CreditDocument));
                            builder.SetUpdatesAttributeName("value");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        builder.OpenElement(441, "label");
                        builder.AddMarkupContent(442, "Observação");
                        builder.OpenElement(443, "textarea");
                        builder.AddAttribute(444, "rows", "2");
                        builder.AddAttribute(445, "maxlength", "300");
                        builder.AddAttribute(446, "disabled", Busy || Locked);
                        builder.AddAttribute(447, "placeholder", "Opcional");
                        builder.AddAttribute(448, "value", BindConverter.FormatValue(Note));
                        builder.AddAttribute(449, "onchange", EventCallback.Factory.CreateBinder(this, value => Note = value, Note));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                        builder.CloseElement();
                        // Cash refund is offered only in the "cpf" mode; in the others a hint says
                        // the value becomes credit only.
                        if (Mode == "cpf")
                        {
                            builder.OpenElement(450, "label");
                            builder.AddAttribute(451, "class", "pdv-exchange-cash");
                            builder.AddContent(452, "Devolver em dinheiro");
                            builder.OpenElement(453, "input");
                            builder.AddAttribute(454, "type", "text");
                            builder.AddAttribute(455, "inputmode", "decimal");
                            builder.AddAttribute(456, "value", CashRefund > 0 ? CashRefund.ToString("0.00", Br) : "");
                            // Disabled without an open cash drawer or while Total is zero or less,
                            // so no refund can be typed before quantities are set.
                            builder.AddAttribute(457, "disabled", Busy || Locked || !CashAvailable || Total <= 0);
                            builder.AddAttribute(458, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCashRefund(e.Value?.ToString())));
                            builder.AddAttribute(459, "placeholder", "0,00");
                            builder.CloseElement();
                            builder.OpenElement(460, "small");
                            builder.AddContent(461, CashAvailable
                                ? "Sai da gaveta e entra no fechamento do caixa. O restante vira crédito."
                                : "Abra o seu caixa para devolver em dinheiro. Sem caixa aberto, todo o valor vira crédito.");
                            builder.CloseElement();
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.AddMarkupContent(462, "<p class=\"pdv-exchange-hint\">Sem a nota, o valor pago vira somente crédito no CPF/CNPJ de quem está trocando.</p>");
                        }
                        builder.CloseElement();
                        builder.AddMarkupContent(463, "\n                ");

                        // Footer totals split the same Total. Example: Total 80 with
                        // EffectiveCashRefund 20 shows 80, 20 and a credit of 60.
                        builder.OpenElement(464, "footer");
                        builder.OpenElement(465, "div");
                        builder.AddMarkupContent(466, "<small>Total devolvido</small>");
                        builder.OpenElement(467, "strong");
                        builder.AddContent(468, Money(Total));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(469, "\n                  ");
                        builder.OpenElement(470, "div");
                        builder.AddMarkupContent(471, "<small>Em dinheiro</small>");
                        builder.OpenElement(472, "strong");
                        builder.AddContent(473, Money(EffectiveCashRefund));
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(474, "\n                  ");
                        builder.OpenElement(475, "div");
                        builder.AddMarkupContent(476, "<small>Crédito para o cliente</small>");
                        builder.OpenElement(477, "strong");
                        builder.AddContent(478, Money(Total - EffectiveCashRefund));
                        builder.CloseElement();
                        builder.CloseElement();
                        if (Locked)
                        {
                            builder.OpenElement(479, "button");
                            builder.AddAttribute(480, "class", "btn-light");
                            builder.AddAttribute(481, "type", "button");
                            builder.AddAttribute(482, "disabled", Busy);
                            builder.AddAttribute(483, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDiscard));
                            builder.AddContent(484, "Descartar e consultar de novo");
                            builder.CloseElement();
                            builder.AddMarkupContent(485, "\n                    ");
                            builder.OpenElement(486, "button");
                            builder.AddAttribute(487, "class", "btn-brand");
                            builder.AddAttribute(488, "type", "button");
                            builder.AddAttribute(489, "disabled", Busy);
                            builder.AddAttribute(490, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRetry));
                            builder.AddContent(491, Busy ? "Enviando…" : "Tentar enviar novamente");
                            builder.CloseElement();
                        }
                        else
                        {
                            builder.OpenElement(492, "button");
                            builder.AddAttribute(493, "class", "btn-brand");
                            builder.AddAttribute(494, "type", "button");
                            // Confirmation needs a positive Total; ConfirmAsync checks this again.
                            builder.AddAttribute(495, "disabled", Busy || Total <= 0);
                            builder.AddAttribute(496, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
                            builder.AddContent(497, Busy ? "Enviando…" : "Confirmar troca");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
            }
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter update, but acts only when the Lookup reference has changed.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Same instance: keep the current selection and every typed quantity.
        if (ReferenceEquals(shownLookup, Lookup)) return;
        // Taken before the assignment below, because the SelectedSale setter overwrites
        // selectedSale.
        var previousSale = selectedSale?.SaleId;
        shownLookup = Lookup;
        // A coupon always selects its own sale. Without one, the previously chosen sale is
        // re-selected by id if the new result still has it, else SelectedSale becomes null. A null
        // Lookup also gives null.
        SelectedSale = Lookup?.Coupon is { } coupon
            ? Lookup.Sales.FirstOrDefault(x => x.SaleId == coupon.SaleId)
            : Lookup?.Sales.FirstOrDefault(x => x.SaleId == previousSale);
    }

    /// <summary>
    /// Switching mode clears the search text and selection; Lookup, Message and CreditDocument stay
    /// as they were.
    /// </summary>
    private void SelectMode(string mode)
    {
        Mode = mode;
        Term = "";
        SelectedSale = null;
    }

    /// <summary>
    /// Does nothing when the term is invalid. "cpf" raises OnLookup with the raw text; "code" and
    /// "name" raise OnSearch carrying the mode key, e.g. ("name", "Ana").
    /// </summary>
    private Task LookupAsync() => !TermValid
        ? Task.CompletedTask
        : Mode == "cpf" ? OnLookup.InvokeAsync(Term)
        : OnSearch.InvokeAsync(new ExchangeSearchRequest(Mode, Term));

    /// <summary>
    /// Picking a sale also resets the options that belong to one sale: retained item, note and cash
    /// refund.
    /// </summary>
    private void SelectSale(ExchangeSale sale)
    {
        SelectedSale = sale;
        Retained = "cupom";
        Note = "";
        CashRefund = 0;
    }

    /// <summary>
    /// Example: "12,345" parses to 12.35 and with Total 10 is stored as 10; a negative or
    /// unreadable text becomes 0.
    /// </summary>
    private void SetCashRefund(string? text)
        => CashRefund = Math.Clamp(ParseMoney(text), 0, Total);

    private void SetQuantity(ExchangeLine line, string? text)
    {
        // Unreadable text counts as 0, which clears the line.
        var raw = decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number, Br, out var q) ? q : 0;
        // The value from ExchangeMath.Quantity is then held between 0 and the available quantity;
        // with 2 available, a result of 5 is stored as 2.
        line.Quantity = Math.Clamp(ExchangeMath.Quantity(raw), 0, line.Item.AvailableQuantity);
    }

    /// <summary>
    /// Zero shows as an empty field; other values use up to three decimals, e.g. 1.25 shows "1,25".
    /// </summary>
    private static string QuantityText(ExchangeLine line)
        => line.Quantity > 0 ? line.Quantity.ToString("0.###", Br) : "";

    private Task ConfirmAsync()
    {
        // Nothing is sent without a selected sale and a positive total.
        if (SelectedSale is null || Total <= 0) return Task.CompletedTask;
        // Only lines with a positive quantity are sent. The retained value is Retained in the
        // "cpf" mode; otherwise Proof "cupom_troca" stays "cupom_troca" and any other proof, such
        // as "nome", becomes "produto".
        return OnConfirm.InvokeAsync(new ExchangeConfirmation(
            SelectedSale,
            Mode == "cpf" ? Retained : Proof == "cupom_troca" ? "cupom_troca" : "produto",
            Note,
            Lines.Where(x => x.Quantity > 0).ToList(),
            EffectiveCashRefund,
            CreditDocument));
    }

    private void SetManualReason(string? reason)
    {
        // A key not found in ManualCreditReasons.All, including null, falls back to
        // "troca_sem_comprovante".
        ManualReason = ManualCreditReasons.All.Any(x => x.Key == reason) ? reason! : "troca_sem_comprovante";
        // Other reasons have no scanner, so scanned lines are dropped; ManualAmount keeps its
        // current value here.
        if (ManualReason != "troca_sem_comprovante")
            ManualLines.Clear();
    }

    private void AddManualProduct()
    {
        // FindProduct receives the code exactly as typed, untrimmed.
        var line = FindProduct?.Invoke(ManualProductCode);
        if (line is null)
        {
            // On a miss the code is cleared too, so the next scan starts from an empty field.
            LocalMessage = "Peça não encontrada no catálogo deste caixa.";
            ManualProductCode = "";
            return;
        }

        LocalMessage = "";
        // A repeated scan of the same product with the same reason adds one to the existing line
        // instead of adding a second line.
        var existing = ManualLines.FirstOrDefault(x => x.ProductId == line.ProductId && x.Reason == line.Reason);
        if (existing is not null)
            existing.Quantity += 1;
        else
            ManualLines.Add(line);
        // Recomputed from all lines, replacing any amount typed by hand.
        ManualAmount = ManualLines.Sum(x => ExchangeMath.LineTotal(x.Quantity, x.UnitPrice));
        ManualProductCode = "";
    }

    private void SetManualQuantity(ManualCreditLine line, string? text)
    {
        var raw = decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number, Br, out var q) ? q : 0;
        // Unreadable text gives 0; negative values are raised to 0. The line stays in the list
        // even at quantity 0 and adds nothing to the sum.
        line.Quantity = Math.Max(0, ExchangeMath.Quantity(raw));
        // ManualAmount follows the lines again after every quantity edit.
        ManualAmount = ManualLines.Sum(x => ExchangeMath.LineTotal(x.Quantity, x.UnitPrice));
    }

    private void RemoveManualLine(ManualCreditLine line)
    {
        // Removal is by reference, so only this exact line object is taken out.
        ManualLines.Remove(line);
        ManualAmount = ManualLines.Sum(x => ExchangeMath.LineTotal(x.Quantity, x.UnitPrice));
    }

    /// <summary>
    /// Sends the current manual fields and a copy of the line list, so later edits to ManualLines
    /// do not change the list held by the request; the line objects themselves are shared.
    /// </summary>
    private Task ConfirmManualAsync() => OnManualCredit.InvokeAsync(new ManualCreditRequest(
        CreditDocument,
        ManualReason,
        ManualNote,
        ManualAmount,
        ManualLines.ToList()));

    /// <summary>
    /// Resets every form field except Mode, so the next exchange opens in the same mode, then
    /// raises OnNew for the parent.
    /// </summary>
    private async Task StartNew()
    {
        Term = "";
        CreditDocument = "";
        // Through the property, so Lines is emptied as well.
        SelectedSale = null;
        Retained = "cupom";
        Note = "";
        CashRefund = 0;
        ManualReason = "troca_sem_comprovante";
        ManualNote = "";
        ManualAmount = 0;
        ManualLines = [];
        ManualProductCode = "";
        await OnNew.InvokeAsync();
    }

    private static decimal ParseMoney(string? text)
    {
        // Uses pt-BR number rules: "1.234,56" gives 1234.56; an empty or unreadable text gives 0.
        if (!decimal.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.Number, Br, out var value)) return 0;
        // Rounds to cents with midpoints away from zero (2.345 becomes 2.35), and negative amounts
        // become 0.
        return Math.Max(0, Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }

    /// <summary>
    /// Unknown proofs, including "cpf", fall to the document text.
    /// </summary>
    private static string ProofName(string proof) => proof switch
    {
        "cupom_troca" => "Pelo cupom de troca",
        "produto" => "Pela etiqueta da peça",
        "nome" => "Pelo nome do comprador",
        _ => "Pela nota com CPF/CNPJ",
    };

    /// <summary>
    /// Example: five items named A to E give "A, B, C e mais 2"; three or fewer list every name.
    /// </summary>
    private static string SaleItemsSummary(ExchangeSale sale)
        => string.Join(", ", sale.Items.Take(3).Select(x => x.Name))
           + (sale.Items.Count > 3 ? $" e mais {sale.Items.Count - 3}" : "");

    /// <summary>
    /// Currency format of pt-BR, e.g. 1234.5 shows as "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("C", Br);

    /// <summary>
    /// Tries pt-BR first and then the invariant culture, treating values without an offset as local
    /// time. Text that neither can parse is shown unchanged.
    /// </summary>
    private static string FormatDate(string value) =>
        DateTimeOffset.TryParse(value, Br, System.Globalization.DateTimeStyles.AssumeLocal, out var parsed)
        || DateTimeOffset.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out parsed)
            ? parsed.ToString("dd/MM/yyyy HH:mm")
            : value;

    /// <summary>
    /// Only 11- and 14-character values get separators, e.g. "12345678901" becomes "123.456.789-01"
    /// and "12345678901234" becomes "12.345.678/9012-34". Any other length, including an already
    /// formatted value, is returned as is.
    /// </summary>
    private static string FormatDocument(string value) => value.Length switch
    {
        11 => $"{value[..3]}.{value.Substring(3, 3)}.{value.Substring(6, 3)}-{value[9..]}",
        14 => $"{value[..2]}.{value.Substring(2, 3)}.{value.Substring(5, 3)}/{value.Substring(8, 4)}-{value[12..]}",
        _ => value,
    };
}
