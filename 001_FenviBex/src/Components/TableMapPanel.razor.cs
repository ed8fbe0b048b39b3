/*
 * Renders the table map as a full-screen dialog in one of two layouts: a flat grid of cards when
 * Simple is set, or a decorated floor plan with a summary sidebar otherwise. Tables, Names and the
 * status flags come in as parameters, while the sector and status filters are local fields that
 * narrow FilteredTables, which both layouts iterate. Counts, CSS classes, labels and images all go
 * through VisualStatus, which folds the three closing stages into one conference state. Each table
 * button tells a short tap (OnSelect) from a 650 ms press or right-click (OnOpenOperations) using
 * a cancellable background timer and a one-shot click-suppression flag. Nothing renders until the
 * panel has been visible at least once.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

public class TableMapPanel : ComponentBase
{
    /// <summary>
    /// Source list for every count, total and filter; both layouts read it on each render, so a new
    /// list from the parent is reflected on the next render.
    /// </summary>
    [Parameter] public IReadOnlyList<TableSummary> Tables { get; set; } = Array.Empty<TableSummary>();
    /// <summary>
    /// When false, the already-built markup stays in the DOM but is hidden with display:none, once
    /// Loaded has been latched.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>
    /// Picks BuildFlatLayout when true and BuildRoomLayout when false.
    /// </summary>
    [Parameter] public bool Simple { get; set; }
    /// <summary>
    /// Uses the raw status, but the excluded set (Free, Unavailable) is the same one VisualStatus
    /// keeps apart, so every occupied or closing-stage table counts. Recomputed on every access.
    /// </summary>
    private decimal PendingTotal => Tables.Where(table => table.Status is not (TableStatus.Free or TableStatus.Unavailable)).Sum(table => table.Total);
    /// <summary>
    /// Always formats with the pt-BR culture and two decimals, whatever the current culture is.
    /// </summary>
    private static string Money(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Takes the CSS class string from StatusClass, not a TableStatus; "unavailable" and any
    /// unknown value fall to the last label.
    /// </summary>
    private static string StatusLabel(string status) => status switch
    {
        "free" => "Disponível",
        "occupied" => "Aberta",
        "conference" => "Conferência",
        _ => "Indisponível"
    };
    /// <summary>
    /// Returns an empty string when the table has no opening time.
    /// </summary>
    private static string ElapsedText(DateTimeOffset? openedAt)
    {
        if (openedAt == null) return "";
        // Uses the local clock; a timestamp slightly in the future, for example from clock skew,
        // is clamped to zero rather than shown negative.
        var elapsed = DateTimeOffset.Now - openedAt.Value;
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        // Hours are total hours, so they do not wrap at a day: 26 h 5 min gives "26h05m", and 65
        // minutes gives "1h05m".
        return $"⏱ {(int)elapsed.TotalHours}h{elapsed.Minutes:00}m";
    }
    /// <summary>
    /// Optional display names keyed by TableId; HasName ignores them for free tables and for blank
    /// values.
    /// </summary>
    [Parameter] public IReadOnlyDictionary<long, string> Names { get; set; } = new Dictionary<long, string>();
    [Parameter] public bool Loading { get; set; }
    /// <summary>
    /// Raised by a short tap on an enabled table button, unless a long press has just fired.
    /// </summary>
    [Parameter] public EventCallback<TableSummary> OnSelect { get; set; }
    /// <summary>
    /// Raised by a right-click, or from the background timer after a 650 ms press.
    /// </summary>
    [Parameter] public EventCallback<TableSummary> OnOpenOperations { get; set; }
    [Parameter] public EventCallback OnRefresh { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public string Message { get; set; } = "";
    /// <summary>
    /// Latched to true by OnParametersSet the first time Visible is true and never reset, so hiding
    /// the panel keeps its markup and filter state.
    /// </summary>
    private bool Loaded;
    /// <summary>
    /// An empty string means no sector filter; otherwise it holds a value taken from Sectors.
    /// </summary>
    private string FilterSector = "";
    /// <summary>
    /// Null means no status filter; when set it is compared with VisualStatus, so it only ever
    /// holds Free, Occupied or InConference.
    /// </summary>
    private TableStatus? FilterStatus;
    /// <summary>
    /// Blank sectors are dropped and duplicates differing only in case collapse to one entry before
    /// culture-aware sorting.
    /// </summary>
    private IReadOnlyList<string> Sectors => Tables.Select(table => table.Sector).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.CurrentCultureIgnoreCase).ToList();
    /// <summary>
    /// Rebuilt on each access; both filters must pass, with the sector compared case-insensitively.
    /// </summary>
    private IReadOnlyList<TableSummary> FilteredTables => Tables.Where(table => {
        if (FilterStatus.HasValue && VisualStatus(table.Status) != FilterStatus.Value) return false;
        return FilterSector.Length == 0 || table.Sector.Equals(FilterSector, StringComparison.OrdinalIgnoreCase);
    }).ToList();
    /// <summary>
    /// These three counts use VisualStatus, so ConferenceRequested, PrintingConference and
    /// AwaitingPayment all add to ConferenceCount and never to OccupiedCount.
    /// </summary>
    private int FreeCount => Tables.Count(table => VisualStatus(table.Status) == TableStatus.Free);
    private int OccupiedCount => Tables.Count(table => VisualStatus(table.Status) == TableStatus.Occupied);
    private int ConferenceCount => Tables.Count(table => VisualStatus(table.Status) == TableStatus.InConference);
    /// <summary>
    /// Counts occupied tables in one sector for the sector buttons; closing-stage tables are not
    /// included.
    /// </summary>
    private int SectorOccupiedCount(string sector) => Tables.Count(table => table.Sector.Equals(sector, StringComparison.OrdinalIgnoreCase) && VisualStatus(table.Status) == TableStatus.Occupied);
    private void SetSector(string sector) => FilterSector = sector;
    private void ShowAllSectors() => FilterSector = "";
    /// <summary>
    /// Clicking the active status again clears it; clicking another status replaces it.
    /// </summary>
    private void ToggleFilter(TableStatus status) => FilterStatus = FilterStatus == status ? null : status;
    private void ClearFilter() => FilterStatus = null;
    /// <summary>
    /// Escape closes the panel; other keys complete without side effects.
    /// </summary>
    private Task HandleKeyDown(KeyboardEventArgs args) => args.Key == "Escape" ? OnClose.InvokeAsync() : Task.CompletedTask;
    /// <summary>
    /// Set by the hold timer once it fires, so the click that follows the release does not also
    /// select the table; SelectAsync consumes it.
    /// </summary>
    private bool SuppressNextClick;
    /// <summary>
    /// One-shot flag read and reset by ShouldRender so that pointer-down and pointer-up events do
    /// not re-render the panel.
    /// </summary>
    private bool SkipNextRender;
    /// <summary>
    /// Timer source for the pending long press; null when no press is in progress.
    /// </summary>
    private CancellationTokenSource? HoldCancellation;

    /// <summary>
    /// Renders nothing until the panel has been shown once, which keeps a never-opened panel out of
    /// the DOM.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Loaded) return;
        if (Simple) BuildFlatLayout(builder);
        else BuildRoomLayout(builder);
    }

    /// <summary>
    /// Sequence numbers here are literals, and helper calls receive a base number with a reserved
    /// gap (80 to 88, 94 to 100, 104 to 112) before the next literal, so changing a helper's frame
    /// count means renumbering what follows.
    /// </summary>
    private void BuildFlatLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "table-flat-fullscreen");
        // Hidden with an inline style instead of being removed, so the element tree and its state
        // survive when the panel closes and reopens.
        builder.AddAttribute(2, "style", Visible ? "" : "display:none");
        builder.AddAttribute(3, "role", "dialog");
        builder.AddAttribute(4, "aria-modal", "true");
        builder.AddAttribute(5, "aria-labelledby", "table-flat-title");
        builder.AddAttribute(6, "tabindex", "0");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));

        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "table-flat-header");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "table-flat-back");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "aria-label", "Voltar ao PDV");
        builder.AddAttribute(14, "autofocus");
        // Wraps the parent's callback so the click is dispatched through this component.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddContent(16, "← Voltar ao PDV");
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n      ");
        builder.OpenElement(18, "h2");
        builder.AddAttribute(19, "id", "table-flat-title");
        builder.AddContent(20, "Mesas");
        builder.OpenComponent<PdvHelpButton>(21);
        builder.AddComponentParameter(22, "Topic", "mesas");
        builder.AddComponentParameter(23, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n      ");

        builder.OpenElement(25, "nav");
        builder.AddAttribute(26, "class", "table-flat-status");
        builder.AddAttribute(27, "aria-label", "Filtrar por situação");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        // The "Todas" button lights up only when no status filter is set, and clicking it clears
        // only the status filter.
        builder.AddAttribute(30, "class", !FilterStatus.HasValue ? "active" : "");
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddContent(32, "Todas ");
        builder.OpenElement(33, "b");
        builder.AddContent(34, Tables.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "type", "button");
        // The trailing space leaves the class as "free " when inactive.
        builder.AddAttribute(38, "class", "free " + (FilterStatus == TableStatus.Free ? "active" : ""));
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.Free)));
        builder.AddContent(40, "Livres ");
        builder.OpenElement(41, "b");
        builder.AddContent(42, FreeCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n        ");
        builder.OpenElement(44, "button");
        builder.AddAttribute(45, "type", "button");
        builder.AddAttribute(46, "class", "occupied " + (FilterStatus == TableStatus.Occupied ? "active" : ""));
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.Occupied)));
        builder.AddContent(48, "Ocupadas ");
        builder.OpenElement(49, "b");
        builder.AddContent(50, OccupiedCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n        ");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "type", "button");
        builder.AddAttribute(54, "class", "conference " + (FilterStatus == TableStatus.InConference ? "active" : ""));
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.InConference)));
        builder.AddContent(56, "Conferência ");
        builder.OpenElement(57, "b");
        builder.AddContent(58, ConferenceCount);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(59, "\n      ");

        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "table-flat-pending");
        builder.AddAttribute(62, "title", "Soma das mesas abertas e em conferência, com taxa de serviço");
        builder.AddMarkupContent(63, "<small>A receber (com taxa)</small>");
        builder.OpenElement(64, "strong");
        builder.AddContent(65, Money(PendingTotal));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(66, "\n      ");
        builder.OpenElement(67, "button");
        builder.AddAttribute(68, "class", "table-flat-refresh");
        builder.AddAttribute(69, "type", "button");
        builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddContent(71, "↻ Atualizar");
        builder.CloseElement();
        builder.CloseElement();

        // The sector bar is omitted when no table has a non-blank sector.
        if (Sectors.Count > 0)
        {
            builder.OpenElement(72, "nav");
            builder.AddAttribute(73, "class", "table-flat-sectors");
            builder.AddAttribute(74, "aria-label", "Filtrar mesas por setor");
            builder.OpenElement(75, "button");
            builder.AddAttribute(76, "type", "button");
            builder.AddAttribute(77, "class", FilterSector.Length == 0 ? "active" : "");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllSectors));
            builder.AddContent(79, "Todos os setores");
            builder.CloseElement();
            // Uses sequence numbers 80 through 88, one set per sector.
            AddSectorButtons(builder, 80);
            builder.CloseElement();
        }

        builder.OpenElement(89, "div");
        builder.AddAttribute(90, "class", "table-flat-grid");
        builder.AddAttribute(91, "role", "group");
        builder.AddAttribute(92, "aria-label", $"{FilteredTables.Count} mesas");
        // Placeholders appear only while loading an empty list; once any table is present, the
        // real cards render even if Loading is still true.
        if (Loading && Tables.Count == 0)
        {
            // All 24 placeholders share one sequence number, which Blazor allows inside a loop.
            for (var index = 0; index < 24; index++)
                builder.AddMarkupContent(93, "<div class=\"table-flat-skeleton\" aria-hidden=\"true\"></div>");
        }
        else if (FilteredTables.Count == 0)
        {
            AddEmptyFilter(builder, 94, "table-flat-empty");
        }

        foreach (var table in FilteredTables)
        {
            var statusClass = StatusClass(table.Status);
            builder.OpenElement(101, "button");
            builder.AddAttribute(102, "type", "button");
            builder.AddAttribute(103, "class", "table-flat-card " + statusClass);
            // Uses sequence numbers 104 through 112 and also sets the element key.
            AddTableButtonAttributes(builder, 104, table);

            builder.OpenElement(113, "span");
            builder.AddAttribute(114, "class", "table-flat-top");
            builder.OpenElement(115, "strong");
            builder.AddContent(116, "Mesa ");
            builder.AddContent(117, table.Number);
            builder.CloseElement();
            builder.AddMarkupContent(118, "<i aria-hidden=\"true\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n          ");

            // A named non-free table shows its name; otherwise a free table shows "Livre", and
            // other tables show the last waiter or a single space when there is none.
            var detail = HasName(table)
                ? Names[table.TableId]
                : statusClass == "free" ? "Livre" : string.IsNullOrWhiteSpace(table.LastWaiterName) ? " " : table.LastWaiterName;
            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "table-flat-detail");
            builder.AddContent(122, detail);
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n          ");

            builder.OpenElement(124, "span");
            builder.AddAttribute(125, "class", "table-flat-time");
            // Free cards show neither time nor total; unavailable cards still get both, because
            // only "free" is tested here.
            builder.AddContent(126, statusClass == "free" ? "" : ElapsedText(table.OpenedAt));
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n          ");

            builder.OpenElement(128, "span");
            builder.AddAttribute(129, "class", "table-flat-total");
            builder.AddContent(130, statusClass == "free" ? "" : Money(table.Total));
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n          ");

            builder.OpenElement(132, "span");
            builder.AddAttribute(133, "class", "table-flat-state");
            // Passes the class string, so unavailable tables get "Indisponível".
            builder.AddContent(134, StatusLabel(statusClass));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "table-flat-message");
            builder.AddContent(137, Message);
            builder.CloseElement();
        }
        // Describes the tap, hold and right-click behaviour that AddTableButtonAttributes wires
        // up.
        builder.AddMarkupContent(138, "<footer class=\"table-flat-help\">Toque para abrir o atendimento · segure ou clique com o botão direito para as opções da mesa</footer>");
        builder.CloseElement();
    }

    /// <summary>
    /// Same sequence-number scheme as the flat layout, with gaps at 174 to 182, 189 to 195 and 199
    /// to 207 reserved for the helpers.
    /// </summary>
    private void BuildRoomLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "table-room-fullscreen");
        builder.AddAttribute(141, "style", Visible ? "" : "display:none");
        builder.AddAttribute(142, "role", "dialog");
        builder.AddAttribute(143, "aria-modal", "true");
        builder.AddAttribute(144, "aria-labelledby", "table-room-title");
        builder.AddAttribute(145, "tabindex", "0");
        builder.AddAttribute(146, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));

        builder.OpenElement(147, "main");
        builder.AddAttribute(148, "class", "table-room-app");

        builder.OpenElement(149, "section");
        builder.AddAttribute(150, "class", "table-room-floor");
        builder.AddAttribute(151, "aria-label", "Mapa das mesas do estabelecimento");
        // Purely decorative layers, hidden from assistive technology.
        builder.AddMarkupContent(152, "<div class=\"table-room-tiles\" aria-hidden=\"true\"></div>\n        ");
        builder.AddMarkupContent(153, "<div class=\"table-room-decoration\" aria-hidden=\"true\"><div class=\"table-room-wall top\"></div><div class=\"table-room-wall bottom\"></div><div class=\"table-room-wall left\"></div><div class=\"table-room-wall right\"></div>\n          <img class=\"table-room-decor plant top-left\" src=\"images/mapa-mesas/planta-canto.svg\" alt>\n          <img class=\"table-room-decor plant top-right\" src=\"images/mapa-mesas/planta-canto.svg\" alt>\n          <img class=\"table-room-decor plant bottom-left\" src=\"images/mapa-mesas/planta-canto.svg\" alt>\n          <img class=\"table-room-decor plant bottom-right\" src=\"images/mapa-mesas/planta-canto.svg\" alt>\n          <img class=\"table-room-decor planter top\" src=\"images/mapa-mesas/jardineira-horizontal.svg\" alt>\n          <img class=\"table-room-decor planter bottom\" src=\"images/mapa-mesas/jardineira-horizontal.svg\" alt>\n          <img class=\"table-room-decor planter left\" src=\"images/mapa-mesas/jardineira-horizontal.svg\" alt>\n          <img class=\"table-room-decor service-counter\" src=\"images/mapa-mesas/balcao-servico.svg\" alt>\n          <div class=\"table-room-entrance\"><span>↑</span><strong>ENTRADA</strong></div></div>\n\n        ");

        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", "table-room-close");
        builder.AddAttribute(156, "type", "button");
        builder.AddAttribute(157, "aria-label", "Voltar ao PDV");
        builder.AddAttribute(158, "autofocus");
        builder.AddAttribute(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddMarkupContent(160, "<span aria-hidden=\"true\">←</span> Voltar ao PDV");
        builder.CloseElement();
        builder.AddMarkupContent(161, "\n        ");
        builder.AddMarkupContent(162, "<div class=\"table-room-help\">Selecione uma mesa para abrir o atendimento</div>\n        ");

        // Unlike the flat layout, this sector bar is always rendered, even when there are no
        // sectors.
        builder.OpenElement(163, "nav");
        builder.AddAttribute(164, "class", "table-room-sector-filters");
        builder.AddAttribute(165, "aria-label", "Filtrar mesas por setor");
        builder.OpenElement(166, "button");
        builder.AddAttribute(167, "type", "button");
        builder.AddAttribute(168, "class", FilterSector.Length == 0 ? "active" : "");
        builder.AddAttribute(169, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAllSectors));
        // The "Todas" sector button shows the overall occupied count, not a per-sector one.
        builder.AddContent(170, "Todas ");
        builder.OpenElement(171, "small");
        builder.AddContent(172, OccupiedCount);
        builder.AddContent(173, " ocupadas");
        builder.CloseElement();
        builder.CloseElement();
        // Uses sequence numbers 174 through 182.
        AddSectorButtons(builder, 174);
        builder.CloseElement();
        builder.AddMarkupContent(183, "\n        ");

        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "table-room-grid");
        builder.AddAttribute(186, "role", "group");
        builder.AddAttribute(187, "aria-label", $"{FilteredTables.Count} mesas");
        // Thirty placeholders on the floor plan, under the same rule as the flat grid: only while
        // loading with no tables at all.
        if (Loading && Tables.Count == 0)
        {
            for (var index = 0; index < 30; index++)
                builder.AddMarkupContent(188, "<div class=\"table-room-skeleton\" aria-hidden=\"true\"></div>");
        }
        else if (FilteredTables.Count == 0)
        {
            AddEmptyFilter(builder, 189, "table-room-empty");
        }

        foreach (var table in FilteredTables)
        {
            builder.OpenElement(196, "button");
            builder.AddAttribute(197, "type", "button");
            // The CSS class comes from the visual status, so closing-stage tables style as
            // "conference".
            builder.AddAttribute(198, "class", "table-room-table " + StatusClass(table.Status));
            AddTableButtonAttributes(builder, 199, table);

            builder.OpenElement(208, "img");
            builder.AddAttribute(209, "src", TableImage(table));
            builder.AddAttribute(210, "alt");
            builder.CloseElement();
            // The amount badge follows PendingTotal's rule: shown for every table that is neither
            // free nor unavailable.
            if (table.Status is not (TableStatus.Free or TableStatus.Unavailable))
            {
                builder.OpenElement(211, "b");
                builder.AddAttribute(212, "class", "table-room-amount");
                builder.AddContent(213, Money(table.Total));
                builder.CloseElement();
            }
            builder.OpenElement(214, "span");
            // The "named" class appears only when HasName succeeds, that is, when the label below
            // shows a name instead of "Mesa N".
            builder.AddAttribute(215, "class", HasName(table) ? "named" : "");
            builder.AddContent(216, TableLabel(table));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "table-room-message");
            builder.AddContent(219, Message);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(220, "\n\n      ");

        builder.OpenElement(221, "aside");
        builder.AddAttribute(222, "class", "table-room-sidebar");
        builder.AddAttribute(223, "aria-label", "Informações das mesas");

        builder.OpenElement(224, "section");
        builder.AddAttribute(225, "class", "table-room-panel table-room-summary");
        builder.OpenElement(226, "header");
        builder.AddMarkupContent(227, "<span class=\"table-room-heading-icon\">▥</span>");
        builder.OpenElement(228, "h2");
        builder.AddAttribute(229, "id", "table-room-title");
        builder.AddContent(230, "Resumo do Salão");
        builder.OpenComponent<PdvHelpButton>(231);
        builder.AddComponentParameter(232, "Topic", "mesas");
        builder.AddComponentParameter(233, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(234, "\n          ");

        builder.OpenElement(235, "div");
        builder.AddAttribute(236, "class", "table-room-status-list");
        builder.OpenElement(237, "button");
        builder.AddAttribute(238, "type", "button");
        builder.AddAttribute(239, "class", FilterStatus == TableStatus.Free ? "active" : "");
        builder.AddAttribute(240, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.Free)));
        builder.AddMarkupContent(241, "<span class=\"table-room-icon free\"><img src=\"images/mapa-mesas/icone-livre.svg\" alt></span>");
        builder.AddMarkupContent(242, "<b>Livres</b>");
        builder.OpenElement(243, "strong");
        builder.AddContent(244, FreeCount);
        builder.CloseElement();
        builder.AddMarkupContent(245, "<i>›</i>");
        builder.CloseElement();
        builder.AddMarkupContent(246, "\n            ");
        builder.OpenElement(247, "button");
        builder.AddAttribute(248, "type", "button");
        builder.AddAttribute(249, "class", FilterStatus == TableStatus.Occupied ? "active" : "");
        builder.AddAttribute(250, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.Occupied)));
        builder.AddMarkupContent(251, "<span class=\"table-room-icon occupied\"><img src=\"images/mapa-mesas/icone-ocupada.svg\" alt></span>");
        builder.AddMarkupContent(252, "<b>Ocupadas</b>");
        builder.OpenElement(253, "strong");
        builder.AddContent(254, OccupiedCount);
        builder.CloseElement();
        builder.AddMarkupContent(255, "<i>›</i>");
        builder.CloseElement();
        builder.AddMarkupContent(256, "\n            ");
        builder.OpenElement(257, "button");
        builder.AddAttribute(258, "type", "button");
        builder.AddAttribute(259, "class", FilterStatus == TableStatus.InConference ? "active" : "");
        builder.AddAttribute(260, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFilter(TableStatus.InConference)));
        builder.AddMarkupContent(261, "<span class=\"table-room-icon conference\"><img src=\"images/mapa-mesas/icone-conferencia.svg\" alt></span>");
        builder.AddMarkupContent(262, "<b>Conferência</b>");
        builder.OpenElement(263, "strong");
        builder.AddContent(264, ConferenceCount);
        builder.CloseElement();
        builder.AddMarkupContent(265, "<i>›</i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(266, "\n          ");

        builder.OpenElement(267, "div");
        builder.AddAttribute(268, "class", "table-room-total");
        builder.AddMarkupContent(269, "<span>♧</span>");
        builder.AddMarkupContent(270, "<b>Total de Mesas</b>");
        builder.OpenElement(271, "strong");
        builder.AddContent(272, Tables.Count);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(273, "\n          ");

        builder.OpenElement(274, "div");
        builder.AddAttribute(275, "class", "table-room-pending");
        builder.AddAttribute(276, "title", "Soma das mesas abertas e em conferência, com taxa de serviço");
        builder.AddMarkupContent(277, "<span>A receber <small>com taxa de serviço</small></span>");
        builder.OpenElement(278, "strong");
        builder.AddContent(279, Money(PendingTotal));
        builder.CloseElement();
        builder.CloseElement();

        // The clear button appears only while a status filter is active; the sector filter is left
        // as is.
        if (FilterStatus.HasValue)
        {
            builder.OpenElement(280, "button");
            builder.AddAttribute(281, "class", "table-room-clear-filter");
            builder.AddAttribute(282, "type", "button");
            builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
            builder.AddContent(284, "Mostrar todas as mesas");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(285, "\n\n        ");
        builder.AddMarkupContent(286, "<section class=\"table-room-panel table-room-legend\"><header><span class=\"table-room-heading-icon\">◇</span><h2>Legenda de Status</h2><i>i</i></header>\n          <div><span class=\"table-room-icon free\"><img src=\"images/mapa-mesas/icone-livre.svg\" alt></span><span><strong>Livre</strong><small>Mesa disponível para uso.</small></span></div>\n          <div><span class=\"table-room-icon occupied\"><img src=\"images/mapa-mesas/icone-ocupada.svg\" alt></span><span><strong>Ocupada</strong><small>Mesa em atendimento.</small></span></div>\n          <div><span class=\"table-room-icon conference\"><img src=\"images/mapa-mesas/icone-conferencia.svg\" alt></span><span><strong>Conferência</strong><small>Mesa em conferência / fechamento.</small></span></div></section>\n        ");

        builder.OpenElement(287, "button");
        builder.AddAttribute(288, "class", "table-room-refresh");
        builder.AddAttribute(289, "type", "button");
        builder.AddAttribute(290, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddContent(291, "↻ Atualizar mapa");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Each sector takes nine consecutive sequence numbers starting at the given base; callers
    /// leave that many numbers free after the base.
    /// </summary>
    private void AddSectorButtons(RenderTreeBuilder builder, int sequence)
    {
        foreach (var sector in Sectors)
        {
            builder.OpenElement(sequence, "button");
            builder.AddAttribute(sequence + 1, "type", "button");
            // Ordinal comparison is enough because FilterSector is only ever set from an entry of
            // Sectors.
            builder.AddAttribute(sequence + 2, "class", FilterSector == sector ? "active" : "");
            // The lambda captures the loop variable, and each iteration of a foreach gets its own
            // copy, so each button sets its own sector.
            builder.AddAttribute(sequence + 3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSector(sector)));
            builder.AddContent(sequence + 4, sector);
            builder.AddContent(sequence + 5, " ");
            builder.OpenElement(sequence + 6, "small");
            builder.AddContent(sequence + 7, SectorOccupiedCount(sector));
            builder.AddContent(sequence + 8, " ocupadas");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Uses seven sequence numbers from the given base.
    /// </summary>
    private void AddEmptyFilter(RenderTreeBuilder builder, int sequence, string cssClass)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddMarkupContent(sequence + 2, "<strong>Nenhuma mesa neste filtro</strong>");
        builder.OpenElement(sequence + 3, "button");
        builder.AddAttribute(sequence + 4, "type", "button");
        // Clears only the status filter; a sector filter that matches nothing keeps showing this
        // message.
        builder.AddAttribute(sequence + 5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearFilter));
        builder.AddContent(sequence + 6, "Mostrar todas");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shared wiring for table buttons in both layouts; it uses nine sequence numbers from the base
    /// and must be called while the button element is still open.
    /// </summary>
    private void AddTableButtonAttributes(RenderTreeBuilder builder, int sequence, TableSummary table)
    {
        // A disabled button fires no pointer, click or context-menu events, so unavailable tables
        // take no actions.
        builder.AddAttribute(sequence, "disabled", table.Status == TableStatus.Unavailable);
        builder.AddAttribute(sequence + 1, "title", TableTitle(table));
        // Starts the long-press timer for this table; the four pointer handlers below stop it on
        // release, cancel or when the pointer leaves.
        builder.AddAttribute(sequence + 2, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => BeginHold(table)));
        builder.AddAttribute(sequence + 3, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, ReleaseHold));
        builder.AddAttribute(sequence + 4, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, ReleaseHold));
        builder.AddAttribute(sequence + 5, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, ReleaseHold));
        // Right-click opens table operations at once.
        builder.AddAttribute(sequence + 6, "oncontextmenu", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenOperationsAsync(table)));
        // Prevents the browser's own context menu from appearing over the operations UI.
        builder.AddEventPreventDefaultAttribute(sequence + 7, "oncontextmenu", true);
        builder.AddAttribute(sequence + 8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(table)));
        // Keys the button by TableId so that Blazor matches the same table's element across
        // filtering and reordering instead of reusing elements by position.
        builder.SetKey(table.TableId);
    }

    /// <summary>
    /// Skips exactly one render after a pointer handler sets SkipNextRender, then allows renders
    /// again; a render triggered for another reason in between also consumes the flag.
    /// </summary>
    protected override bool ShouldRender()
    {
        if (SkipNextRender)
        {
            SkipNextRender = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// A release before 650 ms cancels the timer, so the click that follows selects the table
    /// normally.
    /// </summary>
    private void ReleaseHold()
    {
        SkipNextRender = true;
        CancelHold();
    }

    /// <summary>
    /// Cancels any earlier press first, so only one timer is pending at a time.
    /// </summary>
    private void BeginHold(TableSummary table)
    {
        SkipNextRender = true;
        CancelHold();
        // Cleared here so that suppression from an earlier long press never swallows the tap that
        // follows this one.
        SuppressNextClick = false;
        HoldCancellation = new CancellationTokenSource();
        var token = HoldCancellation.Token;
        // Fire-and-forget: the delay runs off the render thread, and cancellation ends it through
        // OperationCanceledException.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(650, token);
                // Covers cancellation that arrives just as the delay finishes.
                if (token.IsCancellationRequested) return;
                // Set before raising the event, so that the click that follows the pointer release
                // is swallowed in SelectAsync.
                SuppressNextClick = true;
                // InvokeAsync moves the callback back onto the component's dispatcher, because
                // this code runs on a thread-pool thread.
                await InvokeAsync(() => OnOpenOperations.InvokeAsync(table));
            }
            catch (OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Used by every pointer exit and by both click paths; calling it with no pending press does
    /// nothing.
    /// </summary>
    private void CancelHold()
    {
        HoldCancellation?.Cancel();
        HoldCancellation?.Dispose();
        HoldCancellation = null;
    }

    /// <summary>
    /// Latches Loaded on the first visible parameter set; later hidden states do not clear it.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Visible) Loaded = true;
    }

    /// <summary>
    /// Stops any pending timer before deciding, so a click before 650 ms can never be followed by a
    /// late operations event.
    /// </summary>
    private async Task SelectAsync(TableSummary table)
    {
        CancelHold();
        // After a long press, the one click that follows is consumed here and the flag is reset.
        if (SuppressNextClick)
        {
            SuppressNextClick = false;
            return;
        }
        await OnSelect.InvokeAsync(table);
    }

    /// <summary>
    /// Cancelling first keeps a right-click during a press from firing the operations event a
    /// second time from the timer.
    /// </summary>
    private async Task OpenOperationsAsync(TableSummary table)
    {
        CancelHold();
        await OnOpenOperations.InvokeAsync(table);
    }

    /// <summary>
    /// ConferenceRequested, PrintingConference and AwaitingPayment display as InConference; every
    /// other status passes through unchanged.
    /// </summary>
    private static TableStatus VisualStatus(TableStatus status) => status is TableStatus.ConferenceRequested or TableStatus.PrintingConference or TableStatus.AwaitingPayment ? TableStatus.InConference : status;

    /// <summary>
    /// Maps the visual status to a class name; Unavailable and any other status fall to
    /// "unavailable".
    /// </summary>
    private static string StatusClass(TableStatus status) => VisualStatus(status) switch
    {
        TableStatus.Free => "free",
        TableStatus.Occupied => "occupied",
        TableStatus.InConference => "conference",
        _ => "unavailable"
    };

    /// <summary>
    /// Unavailable tables use the "livre" picture, because only occupied and conference states have
    /// their own.
    /// </summary>
    private static string TableImage(TableSummary table)
    {
        var state = StatusClass(table.Status) switch
        {
            "occupied" => "ocupada",
            "conference" => "conferencia",
            _ => "livre"
        };
        // Even numbers get a square table and odd or non-numeric ones a round table: "12" gives
        // quadrada, "7" and "A1" give redonda.
        var shape = long.TryParse(table.Number, out var number) && number % 2 == 0 ? "quadrada" : "redonda";
        return $"images/mapa-mesas/mesa-{state}-{shape}.svg";
    }

    /// <summary>
    /// Names are ignored for free tables even when an entry exists.
    /// </summary>
    private bool HasName(TableSummary table) => table.Status != TableStatus.Free && Names.TryGetValue(table.TableId, out var name) && !string.IsNullOrWhiteSpace(name);
    private string TableLabel(TableSummary table) => HasName(table) ? Names[table.TableId] : "Mesa " + table.Number;
    /// <summary>
    /// Free tables omit the total; others append it with C2 in the current culture, unlike Money,
    /// which always uses pt-BR.
    /// </summary>
    private string TableTitle(TableSummary table) => table.Status == TableStatus.Free ? "Mesa " + table.Number + " livre" : (HasName(table) ? Names[table.TableId] + " (Mesa " + table.Number + ")" : "Mesa " + table.Number) + $", {table.Total:C2}";
}
