/*
 * Renders a modal cash-register panel for a point-of-sale operator by building the Blazor render
 * tree by hand, and reports every user action to the parent through event callbacks instead of
 * changing sessions itself. The parent supplies sessions, operation records, expected totals and
 * review figures as parameters. The component keeps only the selected tab, the form text and a
 * working copy of the per-payment totals. OnParametersSet resets that form state whenever
 * ActionMode changes, the render methods read it, and SubmitAsync packs it into a
 * CashOperationRequest for OnSubmit. After a form opens, OnAfterRenderAsync asks a JavaScript
 * helper to focus the action card.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using FenviBex.Models;

namespace FenviBex.Components;

/// <summary>
/// Painel de operações de caixa: abertura com fundo de troco,
/// sangria e suprimento, fechamento com contagem cega por forma de
/// pagamento, reabertura e histórico local desta instalação.
/// </summary>
public class CashOperationsPanel : ComponentBase
{
    /// <summary>
    /// Session shown in the status bar and used to lock the open and reopen buttons: the operator's
    /// own session wins, otherwise a session another operator left open here, otherwise null.
    /// </summary>
    private CashSession? DisplayedSession => Session ?? BlockingSession;

    /// <summary>
    /// Used only in OnAfterRenderAsync, to hand the action card element to the page's JavaScript
    /// for focusing.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>Lista completa das sessões (para o histórico)</summary>
    [Parameter]
    public IReadOnlyList<CashSession> Sessions { get; set; } = Array.Empty<CashSession>();

    /// <summary>Registro desta instalação (para o histórico)</summary>
    [Parameter]
    public IReadOnlyList<CashOperationRecord> Operations { get; set; } = Array.Empty<CashOperationRecord>();

    /// <summary>Valores esperados por forma de pagamento na sessão</summary>
    [Parameter]
    public IReadOnlyList<CashPaymentTotal> ExpectedTotals { get; set; } = Array.Empty<CashPaymentTotal>();

    /// <summary>Sessão do operador (null quando o caixa dele esta fechado)</summary>
    [Parameter]
    public CashSession? Session { get; set; }

    /// <summary>Sessão aberta por outro operador neste PDV.</summary>
    [Parameter]
    public CashSession? BlockingSession { get; set; }

    /// <summary>Fechamento cego</summary>
    [Parameter]
    public bool BlindClosing { get; set; }

    /// <summary>Vendas a crédito (fora da gaveta) exibidas no resumo</summary>
    [Parameter]
    public decimal CreditSalesTotal { get; set; }

    /// <summary>Recebimentos de contas na sessão</summary>
    [Parameter]
    public decimal ReceivablesTotal { get; set; }

    /// <summary>Operador atual</summary>
    [Parameter]
    public string CurrentOperator { get; set; } = "";

    /// <summary>Perfil visualiza os valores esperados</summary>
    [Parameter]
    public bool CanViewExpected { get; set; }

    /// <summary>Ação de caixa com formulário aberto (vazio quando nenhuma)</summary>
    [Parameter]
    public string ActionMode { get; set; } = "";

    /// <summary>Mensagem de retorno para exibição</summary>
    [Parameter]
    public string Message { get; set; } = "";

    /// <summary>Operação em andamento: trava o acionamento duplicado</summary>
    [Parameter]
    public bool Busy { get; set; }

    /// <summary>Sessão exibida na revisão de valores.</summary>
    [Parameter]
    public string ReviewSessionId { get; set; } = "";

    /// <summary>Operador que autorizou a revisão.</summary>
    [Parameter]
    public string ReviewAuthorizer { get; set; } = "";

    /// <summary>Vendas da sessão revisada.</summary>
    [Parameter]
    public decimal ReviewSales { get; set; }

    /// <summary>Fundo inicial da sessão revisada</summary>
    [Parameter]
    public decimal ReviewOpeningFloat { get; set; }

    /// <summary>Sangrias da sessão revisada</summary>
    [Parameter]
    public decimal ReviewWithdrawals { get; set; }

    /// <summary>Suprimentos da sessão revisada</summary>
    [Parameter]
    public decimal ReviewSupplies { get; set; }

    /// <summary>Vendas da sessão revisada, informadas por canal</summary>
    [Parameter]
    public IReadOnlyList<CashChannelTotal> ReviewChannels { get; set; } = Array.Empty<CashChannelTotal>();

    /// <summary>Fecha o painel.</summary>
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>Atualiza os dados exibidos.</summary>
    [Parameter] public EventCallback OnRefresh { get; set; }

    /// <summary>Solicita o formulário de uma ação de caixa.</summary>
    [Parameter] public EventCallback<string> OnActionRequested { get; set; }

    /// <summary>Fecha formulário de uma ação</summary>
    [Parameter] public EventCallback OnCancelAction { get; set; }

    /// <summary>Confirma a operação</summary>
    [Parameter] public EventCallback<CashOperationRequest> OnSubmit { get; set; }

    /// <summary>Imprime a revisão de valores com a observação informada</summary>
    [Parameter] public EventCallback<string> OnPrintReview { get; set; }

    /// <summary>Exibe o comprovante da operação do histórico</summary>
    [Parameter] public EventCallback<CashOperationRecord> OnViewReceipt { get; set; }

    /// <summary>Imprimir o resumo da sessão atual</summary>
    [Parameter] public EventCallback OnPrintSummary { get; set; }

    /// <summary>Imprimir o histórico local de operações</summary>
    [Parameter] public EventCallback OnPrintHistory { get; set; }

    /// <summary>Imprime o comprovante da operação do histórico</summary>
    [Parameter] public EventCallback<CashOperationRecord> OnPrintOperation { get; set; }

    /// <summary>
    /// Selected tab, local to the component and never a parameter; the tab buttons set it to
    /// "operations" or "history", and any other value falls through to the history view in
    /// BuildRenderTree.
    /// </summary>
    private string Tab = "operations";
    /// <summary>
    /// Raw text of the amount field, parsed by ParseMoney only at submit time; cleared whenever
    /// ActionMode changes.
    /// </summary>
    private string AmountText = "";
    /// <summary>
    /// One observation string shared by every textarea (reason, closing note, review note); only
    /// one of them is on screen for a given ActionMode, so they never compete. It is trimmed before
    /// being sent.
    /// </summary>
    private string Reason = "";
    /// <summary>
    /// ActionMode seen at the last OnParametersSet, compared so the form state is reset only when
    /// the mode actually changes and not on every parent render.
    /// </summary>
    private string LastMode = "";
    /// <summary>
    /// Filled by the element reference capture on the action card section during rendering, so it
    /// only points at a live element after a render that included the card.
    /// </summary>
    private ElementReference ActionCardRef;
    /// <summary>
    /// Set when a non-empty ActionMode arrives and cleared by the first OnAfterRenderAsync that
    /// follows, so focusing runs once per opened form.
    /// </summary>
    private bool ActionFocusPending;
    /// <summary>
    /// Working copy of ExpectedTotals built in OnParametersSet; counted values typed by the
    /// operator are written into these copies, which also feed the review table and the submitted
    /// request.
    /// </summary>
    private List<CashPaymentTotal> ClosingTotals = new();
    /// <summary>
    /// Expected amounts per payment appear in the summary only when closing is not blind and the
    /// operator profile allows it.
    /// </summary>
    private bool ShowExpected => !BlindClosing && CanViewExpected;

    /// <summary>
    /// Looks up ReviewSessionId in the session list, falling back to the operator's own session
    /// when it has that id but is not in the list; null when neither matches, which leaves the
    /// review header blank.
    /// </summary>
    private CashSession? ReviewSession =>
        Sessions.FirstOrDefault(x => x.Id == ReviewSessionId)
            ?? (Session?.Id == ReviewSessionId ? Session : null);
    /// <summary>
    /// True when this operator has no session but another one is open on the same register; drives
    /// the warning, the status text and the occupied bar style.
    /// </summary>
    private bool OccupiedByOther => Session == null && BlockingSession != null;

    /// <summary>
    /// Sequence is padded to six digits, so session 42 reads "CAIXA ABERTO · SESSÃO 000042".
    /// Occupied takes precedence over open, and the null-forgiving access is covered by
    /// OccupiedByOther.
    /// </summary>
    private string SessionStatus => OccupiedByOther
        ? $"OCUPADO · SESSÃO {BlockingSession!.Sequence:000000}"
        : Session != null
            ? $"CAIXA ABERTO · SESSÃO {Session.Sequence:000000}"
            : "CAIXA FECHADO";

    /// <summary>Vendas: esperado menos fundo, suprimentos e recebimentos, mais sangrias.</summary>
    private decimal SessionSales(CashSession session) =>
        ExpectedTotals.Sum(x => x.Expected)
        - session.OpeningFloat - SessionOperations(session, "supply")
        + SessionOperations(session, "withdrawal")
        - ReceivablesTotal;

    /// <summary>Soma das operações do tipo informado na sessão.</summary>
    private decimal SessionOperations(CashSession session, string type) =>
        Operations.Where(x => x.SessionId == session.Id && x.Type == type).Sum(x => x.Amount);

    /// <summary>
    /// Lays out the overlay: header, session bar and tabs, then the body for the chosen tab, and
    /// the action card as the last child of the panel section only while ActionMode is non-empty.
    /// The fixed sequence numbers are distinct across all render helpers, which Blazor's diffing
    /// relies on to match output from the same source position between renders, so they must stay
    /// unique and constant when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdv-cash-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "cash-operations-title");
        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "class", "pdv-cash-panel");
        RenderHeader(builder);
        builder.AddMarkupContent(26, "\n    ");
        RenderSessionBar(builder);
        builder.AddMarkupContent(53, "\n    ");
        RenderTabs(builder);
        builder.AddMarkupContent(65, "\n    ");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "pdv-cash-body");
        if (Tab == "operations") RenderOperations(builder);
        else RenderHistory(builder);
        builder.CloseElement();
        // An empty ActionMode means no form is open; any other value, even one without its own
        // fields, shows the card with its header, message and footer.
        if (ActionMode.Length > 0) RenderActionCard(builder);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(7, "header");
        builder.AddAttribute(8, "class", "pdv-cash-head");
        builder.AddMarkupContent(9, "<b class=\"pdv-cash-mark\" aria-hidden=\"true\">$</b>");
        builder.OpenElement(10, "div");
        builder.AddMarkupContent(11, "<span>OPERAÇÃO LOCAL DO OPERADOR</span>");
        builder.OpenElement(12, "h2");
        builder.AddAttribute(13, "id", "cash-operations-title");
        builder.AddMarkupContent(14, "Operações do Caixa");
        builder.OpenComponent<PdvHelpButton>(15);
        builder.AddComponentParameter(16, "Topic", "caixa");
        builder.AddComponentParameter(17, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(18, "<p>Cada operador possui sua própria abertura, vendas, movimentos e fechamento.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(19, "\n      ");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn-light");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "disabled", Busy);
        // Disabled while Busy so the panel cannot be dismissed mid-operation; the click only
        // forwards to the parent's OnClose.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(25, "Fechar");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSessionBar(RenderTreeBuilder builder)
    {
        // Same three-way state as SessionStatus, appended as a CSS class so the bar can be styled
        // occupied, closed or open.
        var state = OccupiedByOther ? "occupied" : Session == null ? "closed" : "open";
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pdv-cash-session-bar " + state);

        builder.OpenElement(29, "div");
        builder.AddMarkupContent(30, "<small>Status</small>");
        builder.OpenElement(31, "strong");
        builder.AddContent(32, SessionStatus);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n      ");

        builder.OpenElement(34, "div");
        builder.AddMarkupContent(35, "<small>Operador atual</small>");
        builder.OpenElement(36, "strong");
        builder.AddContent(37, CurrentOperator);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n      ");

        builder.OpenElement(39, "div");
        builder.AddMarkupContent(40, "<small>Abertura</small>");
        builder.OpenElement(41, "strong");
        // Shows a dash when no session is displayed; otherwise the opening time as day/month/year
        // with 24-hour hours and minutes.
        builder.AddContent(42, DisplayedSession == null ? "—" : DisplayedSession.OpenedAt.ToString("dd/MM/yyyy HH:mm"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n      ");

        builder.OpenElement(44, "div");
        builder.AddMarkupContent(45, "<small>Responsável</small>");
        builder.OpenElement(46, "strong");
        builder.AddContent(47, DisplayedSession?.OpenedByName ?? "—");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n      ");

        builder.OpenElement(49, "div");
        builder.AddMarkupContent(50, "<small>Fechamento</small>");
        builder.OpenElement(51, "strong");
        // Reflects the BlindClosing parameter for the whole panel, not a property of the displayed
        // session.
        builder.AddContent(52, BlindClosing ? "Cego" : "Conferido");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(54, "nav");
        builder.AddAttribute(55, "class", "pdv-cash-tabs");
        builder.AddAttribute(56, "aria-label", "Operações do caixa");
        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "class", Tab == "operations" ? "active" : "");
        // Assigning Tab inside an EventCallback created on this component triggers a re-render,
        // which swaps the body between operations and history.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tab = "operations"));
        builder.AddMarkupContent(60, "Operações");
        builder.CloseElement();
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "class", Tab == "history" ? "active" : "");
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Tab = "history"));
        builder.AddMarkupContent(64, "Histórico local");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderOperations(RenderTreeBuilder builder)
    {
        // The warning names the blocking session's owner and its six-digit sequence; it only
        // appears when this operator has no session of their own.
        if (OccupiedByOther)
        {
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "pdv-cash-owner-warning");
            builder.AddMarkupContent(70, "<strong>Caixa pertencente a outro operador</strong>");
            builder.OpenElement(71, "span");
            builder.AddContent(72, BlockingSession!.OpenedByName);
            builder.AddMarkupContent(73, " precisa entrar e fechar a sessão ");
            builder.AddContent(74, BlockingSession.Sequence.ToString("000000"));
            builder.AddContent(75, " antes que ");
            builder.AddContent(76, CurrentOperator);
            builder.AddMarkupContent(77, " possa abrir o próprio caixa.");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Checking is possible with an own open session (to view its values) or when any listed
        // session has status "fechado"; reopening needs at least one session that is "fechado" or
        // "conferido".
        var canCheck = Session != null || Sessions.Any(x => x.Status == "fechado");
        var canReopen = Sessions.Any(x => x.Status is "fechado" or "conferido");

        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "pdv-cash-action-grid");

        builder.OpenElement(80, "button");
        builder.AddAttribute(81, "type", "button");
        // Opening is blocked while any session is displayed, including one owned by another
        // operator, so this panel offers no second opening on an occupied register.
        builder.AddAttribute(82, "disabled", Busy || DisplayedSession != null);
        // Each action button only raises OnActionRequested with the mode string; the form appears
        // when ActionMode comes back with that value.
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("open")));
        builder.AddMarkupContent(84, "<svg viewBox=\"0 0 24 24\"><path d=\"M4 20V8l8-4 8 4v12M8 20v-8h8v8M9 8h6\"></path></svg>");
        builder.AddMarkupContent(85, "<span><strong>Abrir caixa</strong><small>Informe o fundo de troco inicial.</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(86, "\n          ");

        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "type", "button");
        // Withdrawal, supply and close require the operator's own session; a blocking session
        // alone does not enable them.
        builder.AddAttribute(89, "disabled", Busy || Session == null);
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("withdrawal")));
        builder.AddMarkupContent(91, "<svg viewBox=\"0 0 24 24\"><path d=\"M12 3v13m0 0-4-4m4 4 4-4M5 21h14\"></path></svg>");
        builder.AddMarkupContent(92, "<span><strong>Sangria</strong><small>Registre uma retirada da gaveta.</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n          ");

        builder.OpenElement(94, "button");
        builder.AddAttribute(95, "type", "button");
        builder.AddAttribute(96, "disabled", Busy || Session == null);
        builder.AddAttribute(97, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("supply")));
        builder.AddMarkupContent(98, "<svg viewBox=\"0 0 24 24\"><path d=\"M12 21V8m0 0-4 4m4-4 4 4M5 3h14\"></path></svg>");
        builder.AddMarkupContent(99, "<span><strong>Suprimento</strong><small>Adicione dinheiro para troco.</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(100, "\n          ");

        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "type", "button");
        builder.AddAttribute(103, "disabled", Busy || Session == null);
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("close")));
        builder.AddMarkupContent(105, "<svg viewBox=\"0 0 24 24\"><path d=\"M5 4h14v16H5zM8 8h8M8 12h8M8 16h4\"></path></svg>");
        builder.AddMarkupContent(106, "<span><strong>Fechar caixa</strong><small>Conte e informe cada pagamento. Atalho: Ctrl+X</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(107, "\n          ");

        builder.OpenElement(108, "button");
        builder.AddAttribute(109, "type", "button");
        builder.AddAttribute(110, "disabled", Busy || !canCheck);
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("check")));
        builder.AddMarkupContent(112, "<svg viewBox=\"0 0 24 24\"><path d=\"M3 12s3.5-6 9-6 9 6 9 6-3.5 6-9 6-9-6-9-6z\"></path><circle cx=\"12\" cy=\"12\" r=\"2.5\"></circle></svg>");
        builder.AddMarkupContent(113, "<span><strong>Exibir valores</strong><small>Veja a sessão atual ou confira o último fechamento.</small></span>");
        builder.CloseElement();
        builder.AddMarkupContent(114, "\n          ");

        builder.OpenElement(115, "button");
        builder.AddAttribute(116, "type", "button");
        // Reopen stays off while any session is displayed and when no closed or checked session
        // exists.
        builder.AddAttribute(117, "disabled", Busy || DisplayedSession != null || !canReopen);
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnActionRequested.InvokeAsync("reopen")));
        builder.AddMarkupContent(119, "<svg viewBox=\"0 0 24 24\"><path d=\"M4 12a8 8 0 1 0 3-6M4 4v5h5\"></path></svg>");
        builder.AddMarkupContent(120, "<span><strong>Reabrir sessão</strong><small>Exige justificativa e autorização.</small></span>");
        builder.CloseElement();

        builder.CloseElement();

        // The summary is drawn only for the operator's own session, not for a blocking one.
        if (Session != null) RenderSummary(builder, Session);
    }

    /// <summary>
    /// Shows opening float, sales, withdrawals and supplies for the given session, computed from
    /// parameters and from the local operation records filtered by session id.
    /// </summary>
    private void RenderSummary(RenderTreeBuilder builder, CashSession session)
    {
        builder.OpenElement(121, "section");
        builder.AddAttribute(122, "class", "pdv-cash-summary");
        builder.OpenElement(123, "header");
        builder.OpenElement(124, "div");
        builder.AddMarkupContent(125, "<h3>Resumo da sessão</h3>");
        builder.OpenElement(126, "p");
        builder.AddContent(127, "Somente vendas e movimentos de ");
        builder.AddContent(128, CurrentOperator);
        builder.AddContent(129, ".");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "pdv-cash-head-actions");
        builder.OpenElement(132, "button");
        builder.AddAttribute(133, "class", "btn-light");
        builder.AddAttribute(134, "type", "button");
        builder.AddAttribute(135, "disabled", Busy);
        // Printing is locked while Busy, whereas the refresh button next to it stays enabled.
        builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrintSummary));
        builder.AddContent(137, "Imprimir resumo");
        builder.CloseElement();
        builder.OpenElement(138, "button");
        builder.AddAttribute(139, "class", "btn-light");
        builder.AddAttribute(140, "type", "button");
        builder.AddAttribute(141, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddContent(142, "Atualizar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(143, "\n            ");

        builder.OpenElement(144, "div");
        builder.OpenElement(145, "article");
        builder.AddMarkupContent(146, "<span>Fundo inicial</span>");
        builder.OpenElement(147, "strong");
        builder.AddContent(148, Money(session.OpeningFloat));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(149, "article");
        builder.AddMarkupContent(150, "<span>Vendas</span>");
        builder.OpenElement(151, "strong");
        // Sales are hidden under blind closing. Otherwise SessionSales derives them from drawer
        // figures: expected totals 800, opening float 100, supplies 50, withdrawals 200 and
        // receivables 30 give 800 − 100 − 50 + 200 − 30 = 820.
        builder.AddContent(152, BlindClosing ? "Protegido" : Money(SessionSales(session)));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(153, "article");
        builder.AddMarkupContent(154, "<span>Sangrias</span>");
        builder.OpenElement(155, "strong");
        // Withdrawals and supplies sum only records whose SessionId matches this session and whose
        // Type is the same string used as the action mode.
        builder.AddContent(156, Money(SessionOperations(session, "withdrawal")));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(157, "article");
        builder.AddMarkupContent(158, "<span>Suprimentos</span>");
        builder.OpenElement(159, "strong");
        builder.AddContent(160, Money(SessionOperations(session, "supply")));
        builder.CloseElement();
        builder.CloseElement();
        // The credit sales card appears only for positive totals and is not hidden by blind
        // closing.
        if (CreditSalesTotal > 0)
        {
            builder.OpenElement(161, "article");
            builder.AddMarkupContent(162, "<span>Vendas a crédito (fora da gaveta)</span>");
            builder.OpenElement(163, "strong");
            builder.AddContent(164, Money(CreditSalesTotal));
            builder.CloseElement();
            builder.CloseElement();
        }
        // Receivables are shown only when positive and closing is not blind; they are part of the
        // sales calculation that blind closing hides.
        if (ReceivablesTotal > 0 && !BlindClosing)
        {
            builder.OpenElement(165, "article");
            builder.AddMarkupContent(166, "<span>Recebimentos de contas</span>");
            builder.OpenElement(167, "strong");
            builder.AddContent(168, Money(ReceivablesTotal));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Three outcomes: the per-payment expected list when ShowExpected holds, a blind-closing
        // note pointing to Exibir valores, or a note that the profile hides expected values when
        // closing is conferred but CanViewExpected is false.
        if (ShowExpected)
        {
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "pdv-cash-payment-summary");
            // Every element in the loop reuses sequence numbers 171 to 175; Blazor tells the
            // repeated rows apart by their position.
            foreach (var total in ExpectedTotals)
            {
                builder.OpenElement(171, "span");
                builder.AddContent(172, total.Name);
                builder.AddContent(173, " ");
                builder.OpenElement(174, "strong");
                builder.AddContent(175, Money(total.Expected));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (BlindClosing)
        {
            builder.AddMarkupContent(176, "<p class=\"pdv-cash-protected\">Fechamento cego: os valores esperados ficam disponíveis somente em Exibir valores.</p>");
        }
        else
        {
            builder.AddMarkupContent(177, "<p class=\"pdv-cash-protected\">Os valores esperados estão protegidos pelo perfil do operador.</p>");
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Lists every local operation record, newest first, with its type, session, time, operator and
    /// reason, plus view and print buttons per row.
    /// </summary>
    private void RenderHistory(RenderTreeBuilder builder)
    {
        builder.OpenElement(178, "section");
        builder.AddAttribute(179, "class", "pdv-cash-history");
        builder.OpenElement(180, "header");
        builder.AddMarkupContent(181, "<div><h3>Histórico local</h3><p>Sessões e comprovantes deste operador, disponíveis mesmo sem conexão.</p></div>");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "pdv-cash-head-actions");
        builder.OpenElement(184, "button");
        builder.AddAttribute(185, "class", "btn-light");
        builder.AddAttribute(186, "type", "button");
        // Disabled when there are no records to print, as well as while Busy.
        builder.AddAttribute(187, "disabled", Busy || Operations.Count == 0);
        builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnPrintHistory));
        builder.AddMarkupContent(189, "Imprimir histórico");
        builder.CloseElement();
        builder.OpenElement(190, "button");
        builder.AddAttribute(191, "class", "btn-light");
        builder.AddAttribute(192, "type", "button");
        builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddContent(194, "Atualizar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (Operations.Count == 0)
        {
            builder.AddMarkupContent(195, "<div class=\"pdv-cash-empty\">Nenhuma operação registrada neste terminal.</div>");
        }
        else
        {
            // Latest operations come first; records with equal times keep their input order
            // because OrderByDescending is a stable sort.
            foreach (var operation in Operations.OrderByDescending(x => x.OccurredAt))
            {
                builder.OpenElement(196, "article");
                builder.OpenElement(197, "div");
                builder.OpenElement(198, "strong");
                builder.AddContent(199, TypeName(operation.Type));
                builder.CloseElement();
                builder.OpenElement(200, "span");
                builder.AddMarkupContent(201, "Sessão ");
                builder.AddContent(202, operation.SessionSequence.ToString("000000"));
                builder.AddMarkupContent(203, " · ");
                builder.AddContent(204, operation.OccurredAt.ToString("dd/MM/yyyy HH:mm"));
                builder.CloseElement();
                builder.OpenElement(205, "small");
                builder.AddContent(206, operation.OperatorName);
                // The reason is appended after a separator only when non-empty, so no dangling " ·
                // " appears.
                builder.AddContent(207, operation.Reason.Length > 0 ? " · " + operation.Reason : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(208, "b");
                // Zero or negative amounts leave the amount cell empty instead of showing a
                // currency value.
                builder.AddContent(209, operation.Amount > 0 ? Money(operation.Amount) : "");
                builder.CloseElement();
                builder.OpenElement(210, "div");
                builder.AddAttribute(211, "class", "pdv-cash-row-actions");
                builder.OpenElement(212, "button");
                builder.AddAttribute(213, "class", "btn-light");
                builder.AddAttribute(214, "type", "button");
                // C# gives each foreach iteration its own operation variable, so each row's
                // buttons send that row's record. Viewing is not blocked by Busy; printing is.
                builder.AddAttribute(215, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnViewReceipt.InvokeAsync(operation)));
                builder.AddContent(216, "Visualizar");
                builder.CloseElement();
                builder.OpenElement(217, "button");
                builder.AddAttribute(218, "class", "btn-light");
                builder.AddAttribute(219, "type", "button");
                builder.AddAttribute(220, "disabled", Busy);
                builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintOperation.InvokeAsync(operation)));
                builder.AddContent(222, "Imprimir");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the modal form for the current ActionMode; the field blocks below are additive checks
    /// on the mode string, so a mode matching none of them shows only header, message and footer.
    /// </summary>
    private void RenderActionCard(RenderTreeBuilder builder)
    {
        builder.OpenElement(223, "div");
        builder.AddAttribute(224, "class", "pdv-cash-action-backdrop");
        builder.OpenElement(225, "section");
        builder.AddAttribute(226, "class", "pdv-cash-action-card");
        // Attribute added without a value, so it renders as a bare marker on the card element.
        builder.AddAttribute(227, "data-enter-flow");
        // Captures the rendered section into ActionCardRef so OnAfterRenderAsync can pass it to
        // JavaScript.
        builder.AddElementReferenceCapture(228, value => ActionCardRef = value);

        builder.OpenElement(229, "header");
        builder.AddMarkupContent(230, "<b class=\"pdv-cash-mark\" aria-hidden=\"true\">$</b>");
        builder.OpenElement(231, "div");
        builder.AddMarkupContent(232, "<span>SESSÃO DO OPERADOR</span>");
        builder.OpenElement(233, "h3");
        builder.AddContent(234, ActionTitle(ActionMode));
        builder.CloseElement();
        builder.OpenElement(235, "p");
        builder.AddContent(236, ActionDescription(ActionMode));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "type", "button");
        builder.AddAttribute(239, "aria-label", "Fechar");
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelAction));
        builder.AddMarkupContent(241, "×");
        builder.CloseElement();
        builder.CloseElement();

        // The amount input exists only for open, withdrawal and supply; for other modes AmountText
        // stays empty and ParseMoney turns it into 0 at submit.
        if (ActionMode is "open" or "withdrawal" or "supply")
        {
            builder.OpenElement(242, "label");
            builder.AddContent(243, "Valor");
            builder.OpenElement(244, "input");
            builder.AddAttribute(245, "type", "text");
            builder.AddAttribute(246, "inputmode", "decimal");
            builder.AddAttribute(247, "placeholder", "0,00");
            builder.AddAttribute(248, "value", BindConverter.FormatValue(AmountText));
            // CreateBinder plus SetUpdatesAttributeName is the manual form of @bind: the onchange
            // event writes AmountText and the value attribute is kept in sync, so the field
            // updates on change, not on each keystroke.
            builder.AddAttribute(249, "onchange", EventCallback.Factory.CreateBinder(this, value => AmountText = value, AmountText));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (ActionMode is "withdrawal" or "supply" or "reopen")
        {
            builder.OpenElement(250, "label");
            builder.AddMarkupContent(251, "Motivo / observação");
            builder.OpenElement(252, "textarea");
            // The 300-character cap is enforced by the browser only; Reason itself has no length
            // check here.
            builder.AddAttribute(253, "maxlength", "300");
            builder.AddAttribute(254, "rows", "3");
            builder.AddAttribute(255, "placeholder", "Descreva o motivo da operação");
            builder.AddAttribute(256, "value", BindConverter.FormatValue(Reason));
            builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, value => Reason = value, Reason));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Close shows the counting list; check and values both use RenderReview, with values
        // acting as a read-only view of the open session.
        if (ActionMode == "close") RenderClosingCount(builder);

        if (ActionMode is "check" or "values") RenderReview(builder);

        // The parent's Message is shown inside the card, so this feedback only appears while a
        // form is open.
        if (Message.Length > 0)
        {
            builder.OpenElement(374, "p");
            builder.AddAttribute(375, "class", "pdv-cash-message");
            builder.AddContent(376, Message);
            builder.CloseElement();
        }

        RenderFooter(builder);

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one input per payment in ClosingTotals plus a closing note bound to Reason; counted
    /// values go straight into the working copies.
    /// </summary>
    private void RenderClosingCount(RenderTreeBuilder builder)
    {
        builder.OpenElement(258, "div");
        builder.AddAttribute(259, "class", "pdv-cash-closing-note");
        builder.AddContent(260, BlindClosing
            ? "Fechamento cego: informe os valores contados sem consultar o esperado."
            : "Confira o valor esperado e informe o valor contado.");
        builder.CloseElement();
        builder.AddMarkupContent(261, "\n            ");

        builder.OpenElement(262, "div");
        builder.AddAttribute(263, "class", "pdv-cash-count-list");
        foreach (var total in ClosingTotals)
        {
            builder.OpenElement(264, "label");
            builder.OpenElement(265, "span");
            builder.OpenElement(266, "strong");
            builder.AddContent(267, total.Name);
            builder.CloseElement();
            // The expected amount next to each payment is left out under blind closing, so the
            // operator counts without a target.
            if (!BlindClosing)
            {
                builder.OpenElement(268, "small");
                builder.AddContent(269, "Esperado: ");
                builder.AddContent(270, Money(total.Expected));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenElement(271, "input");
            builder.AddAttribute(272, "type", "text");
            builder.AddAttribute(273, "inputmode", "decimal");
            // FormatInput shows zero as an empty field so the 0,00 placeholder appears; 1234.5 is
            // shown as 1.234,50, which ParseMoney reads back as 1234.50.
            builder.AddAttribute(274, "value", FormatInput(total.Counted));
            // A plain change handler writes into this list element through SetCounted, which
            // parses the text; a null event value becomes an empty string and therefore 0.
            builder.AddAttribute(275, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => SetCounted(total, e.Value?.ToString())));
            builder.AddAttribute(276, "placeholder", "0,00");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(277, "\n            ");

        builder.OpenElement(278, "label");
        builder.AddMarkupContent(279, "Observação do fechamento");
        builder.OpenElement(280, "textarea");
        builder.AddAttribute(281, "maxlength", "300");
        builder.AddAttribute(282, "rows", "2");
        builder.AddAttribute(283, "value", BindConverter.FormatValue(Reason));
        builder.AddAttribute(284, "onchange", EventCallback.Factory.CreateBinder(this, value => Reason = value, Reason));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows a session review: movement totals from the Review parameters, a per-payment table from
    /// ClosingTotals and, when supplied, sales per channel. In "values" mode the counted and
    /// difference columns become placeholders; in "check" mode they show counted amounts and
    /// differences.
    /// </summary>
    private void RenderReview(RenderTreeBuilder builder)
    {
        var valuesOnly = ActionMode == "values";

        builder.OpenElement(285, "section");
        builder.AddAttribute(286, "class", "pdv-cash-review");
        builder.OpenElement(287, "header");
        builder.OpenElement(288, "div");
        builder.OpenElement(289, "span");
        builder.AddContent(290, valuesOnly ? "VALORES DA SESSÃO ABERTA" : "FECHAMENTO AUTORIZADO");
        builder.CloseElement();
        builder.OpenElement(291, "strong");
        builder.AddMarkupContent(292, "Sessão ");
        // When ReviewSession is null the null-conditional yields a null string, which renders
        // nothing, leaving the sequence and owner blank.
        builder.AddContent(293, ReviewSession?.Sequence.ToString("000000"));
        builder.AddMarkupContent(294, " · caixa de ");
        builder.AddContent(295, ReviewSession?.OpenedByName);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(296, "small");
        builder.AddContent(297, "Autorizado por ");
        builder.AddContent(298, ReviewAuthorizer);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(299, "\n              ");

        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "pdv-cash-review-movements");
        builder.OpenElement(302, "article");
        builder.AddMarkupContent(303, "<span>Fundo inicial</span>");
        builder.OpenElement(304, "strong");
        builder.AddContent(305, Money(ReviewOpeningFloat));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(306, "article");
        builder.AddMarkupContent(307, "<span>Vendas</span>");
        builder.OpenElement(308, "strong");
        builder.AddContent(309, Money(ReviewSales));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(310, "article");
        builder.AddMarkupContent(311, "<span>Sangrias</span>");
        builder.OpenElement(312, "strong");
        builder.AddContent(313, Money(ReviewWithdrawals));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(314, "article");
        builder.AddMarkupContent(315, "<span>Suprimentos</span>");
        builder.OpenElement(316, "strong");
        builder.AddContent(317, Money(ReviewSupplies));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(318, "\n              ");

        builder.OpenElement(319, "div");
        builder.AddAttribute(320, "class", "pdv-cash-review-table");
        builder.OpenElement(321, "div");
        builder.AddAttribute(322, "class", "head");
        builder.AddMarkupContent(323, "<span>Forma de pagamento</span>");
        builder.AddMarkupContent(324, "<span>Esperado</span>");
        builder.OpenElement(325, "span");
        builder.AddContent(326, valuesOnly ? "Situação" : "Informado");
        builder.CloseElement();
        builder.OpenElement(327, "span");
        builder.AddContent(328, valuesOnly ? "Sessão" : "Diferença");
        builder.CloseElement();
        builder.CloseElement();
        // Rows come from the working copies, which were copied from ExpectedTotals when the mode
        // last changed, including their Counted values.
        foreach (var total in ClosingTotals)
        {
            builder.OpenElement(329, "div");
            builder.OpenElement(330, "strong");
            builder.AddContent(331, total.Name);
            builder.CloseElement();
            builder.OpenElement(332, "span");
            builder.AddContent(333, Money(total.Expected));
            builder.CloseElement();
            builder.OpenElement(334, "span");
            builder.AddContent(335, valuesOnly ? "Em aberto" : Money(total.Counted));
            builder.CloseElement();
            builder.OpenElement(336, "span");
            // DifferenceClass maps a negative difference to "shortage", a positive one to
            // "surplus" and zero to "balanced"; in values mode the class is left empty.
            builder.AddAttribute(337, "class", valuesOnly ? "" : DifferenceClass(total.Difference) ?? "");
            builder.AddContent(338, valuesOnly ? "—" : Money(total.Difference));
            builder.CloseElement();
            builder.CloseElement();
        }
        // With payments expected at 300 and 200 and counted at 290 and 200, the total row shows
        // 500 expected and 490 counted; the difference total adds the stored per-row Difference
        // values.
        var expectedSum = ClosingTotals.Sum(x => x.Expected);
        var countedSum = ClosingTotals.Sum(x => x.Counted);
        var differenceSum = ClosingTotals.Sum(x => x.Difference);
        builder.OpenElement(339, "div");
        builder.AddAttribute(340, "class", "total");
        builder.AddMarkupContent(341, "<strong>Total</strong>");
        builder.OpenElement(342, "span");
        builder.AddContent(343, Money(expectedSum));
        builder.CloseElement();
        builder.OpenElement(344, "span");
        builder.AddContent(345, valuesOnly ? "—" : Money(countedSum));
        builder.CloseElement();
        builder.OpenElement(346, "span");
        builder.AddAttribute(347, "class", valuesOnly ? "" : DifferenceClass(differenceSum) ?? "");
        builder.AddContent(348, valuesOnly ? "—" : Money(differenceSum));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The channel table appears only when channels were supplied; its total row sums sale
        // counts and amounts independently of the payment totals above.
        if (ReviewChannels.Count > 0)
        {
            builder.OpenElement(349, "div");
            builder.AddAttribute(350, "class", "pdv-cash-review-table channels");
            builder.AddMarkupContent(351, "<div class=\"head\"><span>Canal de venda</span><span>Vendas</span><span>Total</span></div>");
            foreach (var channel in ReviewChannels)
            {
                builder.OpenElement(352, "div");
                builder.OpenElement(353, "strong");
                builder.AddContent(354, channel.Name);
                builder.CloseElement();
                builder.OpenElement(355, "span");
                builder.AddContent(356, channel.Count);
                builder.CloseElement();
                builder.OpenElement(357, "span");
                builder.AddContent(358, Money(channel.Total));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.OpenElement(359, "div");
            builder.AddAttribute(360, "class", "total");
            builder.AddMarkupContent(361, "<strong>Total</strong>");
            builder.OpenElement(362, "span");
            builder.AddContent(363, ReviewChannels.Sum(x => x.Count));
            builder.CloseElement();
            builder.OpenElement(364, "span");
            builder.AddContent(365, Money(ReviewChannels.Sum(x => x.Total)));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Only check mode gets this observation field; its text goes, trimmed, both into the
        // preview print and into the confirmation request.
        if (ActionMode == "check")
        {
            builder.OpenElement(366, "label");
            builder.AddMarkupContent(367, "Observação da conferência");
            builder.OpenElement(368, "textarea");
            builder.AddAttribute(369, "maxlength", "300");
            builder.AddAttribute(370, "rows", "3");
            builder.AddAttribute(371, "placeholder", "Registre uma justificativa quando houver diferença");
            builder.AddAttribute(372, "value", BindConverter.FormatValue(Reason));
            builder.AddAttribute(373, "onchange", EventCallback.Factory.CreateBinder(this, value => Reason = value, Reason));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Chooses buttons by mode: cancel is always present (labelled Fechar in values mode), values
    /// adds a report print, check adds a preview print and a confirm, and every other mode gets a
    /// single confirm that calls SubmitAsync.
    /// </summary>
    private void RenderFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(377, "footer");
        builder.OpenElement(378, "button");
        builder.AddAttribute(379, "class", "btn-light");
        builder.AddAttribute(380, "type", "button");
        builder.AddAttribute(381, "disabled", Busy);
        builder.AddAttribute(382, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelAction));
        builder.AddContent(383, ActionMode == "values" ? "Fechar" : "Cancelar");
        builder.CloseElement();

        if (ActionMode == "values")
        {
            builder.OpenElement(384, "button");
            builder.AddAttribute(385, "class", "btn-brand");
            builder.AddAttribute(386, "type", "button");
            builder.AddAttribute(387, "data-enter-submit");
            builder.AddAttribute(388, "disabled", Busy);
            // Values mode prints with an empty observation, since it has no text field.
            builder.AddAttribute(389, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintReview.InvokeAsync("")));
            builder.AddMarkupContent(390, "Imprimir relatório");
            builder.CloseElement();
        }

        if (ActionMode == "check")
        {
            builder.OpenElement(391, "button");
            builder.AddAttribute(392, "class", "btn-light");
            builder.AddAttribute(393, "type", "button");
            builder.AddAttribute(394, "disabled", Busy);
            builder.AddAttribute(395, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPrintReview.InvokeAsync(Reason.Trim())));
            builder.AddMarkupContent(396, "Imprimir prévia");
            builder.CloseElement();
            builder.OpenElement(397, "button");
            builder.AddAttribute(398, "class", "btn-brand");
            builder.AddAttribute(399, "type", "button");
            builder.AddAttribute(400, "data-enter-submit");
            builder.AddAttribute(401, "disabled", Busy);
            builder.AddAttribute(402, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            // While Busy the label switches to a saving text and the button is disabled, so a
            // double click or a second Enter cannot submit twice.
            builder.AddContent(403, Busy ? "SALVANDO…" : "CONFIRMAR CONFERÊNCIA (Enter)");
            builder.CloseElement();
        }
        else if (ActionMode != "values")
        {
            builder.OpenElement(404, "button");
            builder.AddAttribute(405, "class", "btn-brand");
            builder.AddAttribute(406, "type", "button");
            builder.AddAttribute(407, "data-enter-submit");
            builder.AddAttribute(408, "disabled", Busy);
            builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
            builder.AddContent(410, Busy ? "SALVANDO…" : "CONFIRMAR OPERAÇÃO (Enter)");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on each parameter update but does its work only when ActionMode differs from LastMode;
    /// then it clears amount and reason, rebuilds ClosingTotals and flags focus when a form is
    /// opening. Going from "close" back to an empty mode discards any counts typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Without this guard every parent re-render, for example when Busy or Message changes
        // during a submit, would wipe what the operator typed.
        if (LastMode == ActionMode) return;
        LastMode = ActionMode;
        AmountText = "";
        Reason = "";
        // New CashPaymentTotal objects are created, so typing counts edits only these copies and
        // never the parent's ExpectedTotals items.
        ClosingTotals = ExpectedTotals.Select(x => new CashPaymentTotal
        {
            MethodId = x.MethodId, Name = x.Name, FiscalCode = x.FiscalCode,
            Expected = x.Expected, Counted = x.Counted
        }).ToList();
        // Focus is wanted only when a form is opening; closing the card leaves the flag false.
        ActionFocusPending = ActionMode.Length > 0;
    }

    /// <summary>
    /// Focuses the card after the render that first shows a form. The flag is cleared before
    /// awaiting so later renders do not refocus, and every JavaScript exception is swallowed, so a
    /// focus failure, for example without interactive interop, never breaks the panel.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!ActionFocusPending || ActionMode.Length == 0) return;
        ActionFocusPending = false;
        try { await JS.InvokeVoidAsync("pdv.focusFlow", ActionCardRef); }
        catch (Exception) { /* sem JS interativo */ }
    }

    /// <summary>
    /// Packs the form into a CashOperationRequest: Type is the ActionMode string, Amount is
    /// ParseMoney of the amount text (0 when the mode has no amount field), Reason is trimmed, and
    /// Totals is the working list itself with any counts typed for close.
    /// </summary>
    private async Task SubmitAsync()
    {
        await OnSubmit.InvokeAsync(new CashOperationRequest
        {
            Type = ActionMode, Amount = ParseMoney(AmountText), Reason = Reason.Trim(),
            Totals = ClosingTotals
        });
    }

    /// <summary>
    /// Mutates the given working copy in place; the change event raised on this component triggers
    /// the re-render that shows the new value.
    /// </summary>
    private void SetCounted(CashPaymentTotal total, string? value) =>
        total.Counted = ParseMoney(value ?? "");
 

    /// <summary>
    /// Accepts Brazilian or dot-decimal input. "R$ 1.234,56" loses the symbol and spaces, then,
    /// having a comma, drops dots and turns the comma into a point: "1234.56" gives 1234.56.
    /// "12.50" has no comma and parses as 12.50. Negative results are clamped to 0, and unparsable
    /// text also gives 0.
    /// </summary>
    private static decimal ParseMoney(string text)
    {
        text = text.Trim().Replace("R$", "").Replace(" ", "");
        if (text.Contains(',')) text = text.Replace(".", "").Replace(',', '.');
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? Math.Max(0, value) : 0;
    }

    /// <summary>
    /// Brazilian number format without currency symbol, used only for editable fields; zero maps to
    /// an empty string.
    /// </summary>
    private static string FormatInput(decimal value) => value == 0 ? "" : value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Display-only currency format with the Brazilian real symbol, dot thousands separators and
    /// two comma decimals.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>Classe CSS da diferença: falta, sobra ou conferido.</summary>
    private static string? DifferenceClass(decimal value) => value < 0 ? "shortage" : value > 0 ? "surplus" : "balanced";

    /// <summary>
    /// Maps stored operation types to Portuguese labels; unknown types are shown as their raw
    /// string, so they still render in the history.
    /// </summary>
    private static string TypeName(string type) => type switch
    {
        "open" => "Abertura",
        "withdrawal" => "Sangria",
        "supply" => "Suprimento",
        "close" => "Fechamento",
        "check" => "Conferência",
        "reopen" => "Reabertura",
        _ => type
    };

    /// <summary>
    /// Titles are built from TypeName, so "withdrawal" becomes "Sangria de caixa"; "values" is
    /// special-cased because TypeName has no label for it.
    /// </summary>
    private static string ActionTitle(string type) => type == "values"
        ? "Valores da sessão atual"
        : $"{TypeName(type)} de caixa";

    /// <summary>
    /// Unknown modes get an empty description, which renders an empty paragraph in the card header.
    /// </summary>
    private static string ActionDescription(string type) => type switch
    {
        "open" => "Informe o fundo de troco para iniciar a sessão.",
        "withdrawal" => "A retirada será descontada do dinheiro esperado.",
        "supply" => "O valor será acrescentado ao dinheiro esperado.",
        "close" => "Informe a contagem física de cada forma de pagamento.",
        "check" => "Confirme a conferência do último fechamento.",
        "values" => "Valores recalculados das vendas e movimentos da sessão aberta.",
        "reopen" => "A sessão voltará a receber movimentos e vendas.",
        _ => ""
    };
}
