/*
 * Renders the full-screen AutoFood weighing list as a hand-built Blazor render tree. The parent
 * supplies the tickets, busy flags, messages and photo state as parameters, and receives the
 * ticket actions (launch, status change, photo, refresh, close) back through callbacks. The
 * component keeps only view state: the chosen status chip, the search text, which card has its
 * status menu open and the reply from the installer page. OnParametersSet resets that state each
 * time Visible goes from false to true, and OnAfterRenderAsync then moves focus to the search box
 * once the box exists in the page. All filtering goes through the Shown property, which drives the
 * grid, the empty message and the footer totals.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Data;
using FenviBex.Models;

namespace FenviBex.Components;

/// <summary>
/// Tela cheia das pesagens AutoFood da tela de venda.
///
/// Recebe as comandas já lidas e as ações; ler as balanças, gravar o status e
/// buscar a foto ficam com quem usa o painel, pelos callbacks.
///
/// Aqui ficam só a exibição, a pesquisa e os filtros.
/// </summary>
public class AutoFoodPanel : ComponentBase
{
    /// <summary>Filtros exibidos como chips. <c>Key</c> vazio mostra tudo.</summary>
    private static readonly FilterOption[] Filters =
    [
        new("A", "Abertos", "open"),
        new("F", "Fechados", "closed"),
        new("C", "Cancelados", "canceled"),
        new("", "Todos", "all"),
    ];

    /// <summary>O que está sendo exibido agora.</summary>
    private string Filter = "A";

    /// <summary>Texto da pesquisa.</summary>
    private string Search = "";

    /// <summary>Comanda com o botão de status expandido.</summary>
    private string MenuKey = "";

    /// <summary>Retorno da abertura do manual com os instaladores do FoodWin.</summary>
    private string FolderMessage = "";

    /// <summary>
    /// Visible as seen on the previous parameter pass; OnParametersSet compares against it to tell
    /// the opening of the panel apart from a parameter update while it is already open.
    /// </summary>
    private bool WasVisible;
    /// <summary>
    /// Set when the search box should get focus; it is consumed by the next OnAfterRenderAsync,
    /// because the input only exists after a render.
    /// </summary>
    private bool FocusPending;
    /// <summary>
    /// Filled by the element reference capture on the search input during rendering, so it is
    /// usable only after the first visible render.
    /// </summary>
    private ElementReference SearchRef;

    // --- Parâmetros ---------------------------------------------------------
    [Parameter] public bool Visible { get; set; }
    /// <summary>
    /// Defaults to an empty list so Count, the chip counts and Shown work before the parent passes
    /// anything.
    /// </summary>
    [Parameter] public IReadOnlyList<AutoFoodTicket> Tickets { get; set; } = Array.Empty<AutoFoodTicket>();
    /// <summary>
    /// Disables the refresh button, and when no tickets are loaded yet it replaces the grid with
    /// the reading placeholder.
    /// </summary>
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Scale-reading message; when AutoFoodDatabase.IsMissingEngine recognises it, the installer
    /// button is shown next to it.
    /// </summary>
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public string Notice { get; set; } = "";
    /// <summary>
    /// Copied into Search only when the panel opens, so later changes to this value while the panel
    /// is open do not overwrite what the user typed.
    /// </summary>
    [Parameter] public string InitialSearch { get; set; } = "";
    /// <summary>
    /// With the default of 1, the scale name is left out of each card footer; it appears only when
    /// this is greater than 1.
    /// </summary>
    [Parameter] public int ScaleCount { get; set; } = 1;
    /// <summary>
    /// Receives the ticket on a card click and on Enter with a single open match; whether the
    /// ticket is launched into the sale is up to the parent.
    /// </summary>
    [Parameter] public EventCallback<AutoFoodTicket> OnSelect { get; set; }
    /// <summary>
    /// Sends the ticket together with the target status taken from the card's status menu.
    /// </summary>
    [Parameter] public EventCallback<(AutoFoodTicket Ticket, string Status)> OnChangeStatus { get; set; }
    [Parameter] public EventCallback<AutoFoodTicket> OnShowImage { get; set; }
    [Parameter] public EventCallback OnCloseImage { get; set; }
    /// <summary>
    /// When non-null, the photo layer is drawn over the panel for this ticket; ImageBusy, ImageUrl
    /// and ImageMessage decide what that layer shows.
    /// </summary>
    [Parameter] public AutoFoodTicket? ImageTicket { get; set; }
    [Parameter] public bool ImageBusy { get; set; }
    [Parameter] public string ImageUrl { get; set; } = "";
    [Parameter] public string ImageMessage { get; set; } = "";
    [Parameter] public EventCallback OnRefresh { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    /// <summary>
    /// Each read runs the filter again and builds a new list; the render reads it for the empty
    /// check, the cards, the count and the total. An empty Filter matches every status, and the
    /// search goes through AutoFoodTicketRules.Matches.
    /// </summary>
    private IReadOnlyList<AutoFoodTicket> Shown => Tickets
        .Where(t => (Filter == "" || t.Status == Filter)
                    && AutoFoodTicketRules.Matches(t, Search))
        .ToList();

    /// <summary>
    /// Builds the empty-grid text from the current chip and the trimmed search. For example, with
    /// the closed chip and a search of " 12 " the text becomes "Nenhuma pesagem fechada para “12”".
    /// Unknown filters add no suffix, and a blank search adds nothing.
    /// </summary>
    private string EmptyText => "Nenhuma pesagem" + (Filter switch
    {
        AutoFoodStatus.Open => " aberta",
        AutoFoodStatus.Closed => " fechada",
        AutoFoodStatus.Canceled => " cancelada",
        _ => "",
    }) + (Search.Trim().Length > 0 ? $" para “{Search.Trim()}”" : "");

    private int CountOf(string status) => status == ""
        ? Tickets.Count
        : Tickets.Count(t => t.Status == status);

    /// <summary>Id estável da comanda em todas as balanças.</summary>
    private static string KeyOf(AutoFoodTicket ticket) => $"{ticket.ScaleId}:{ticket.RowId}";

    /// <summary>
    /// Maps a status to the CSS suffix used for cards and menu dots; any status outside the three
    /// known ones falls back to "all".
    /// </summary>
    private static string CssOf(string status) => status switch
    {
        AutoFoodStatus.Open => "open",
        AutoFoodStatus.Closed => "closed",
        AutoFoodStatus.Canceled => "canceled",
        _ => "all",
    };

    /// <summary>
    /// Today's weighings show only hour and minute, for example "12:05"; weighings from earlier
    /// days put day/month in front. A null WeighedAt yields an empty string.
    /// </summary>
    private static string TimeOf(AutoFoodTicket ticket)
    {
        if (ticket.WeighedAt is not { } at) return "";
        return at.Date == DateTime.Today
            ? at.ToString("HH:mm")
            : at.ToString("dd/MM HH:mm");
    }

    /// <summary>
    /// Monta o painel: cabeçalho, filtros e pesquisa, aviso da balança, os pratos,
    /// o resumo e, por cima de tudo, a foto da comanda quando pedida.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While hidden nothing is rendered, but the component and its fields stay alive, so
        // FolderMessage and the rest carry over to the next opening.
        if (!Visible) return;

        // Sequence numbers are fixed literals per source position, so Blazor can diff frames
        // between renders; the loops reuse the same numbers on each pass, and cards are told apart
        // by SetKey.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "af-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "af-title");
        // Any click that bubbles up to the backdrop closes the open status menu; the card buttons
        // and the menu stop propagation so their own clicks do not reach this handler.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "af-app");

        // Cabeçalho
        builder.OpenElement(8, "header");
        builder.AddAttribute(9, "class", "af-head");

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "af-logo");
        builder.AddAttribute(12, "aria-hidden", "true");
        // Plate returns its own fragment with its own sequence numbers, so numbers 221 to 224
        // inside it do not clash with this tree.
        builder.AddContent(13, Plate("af-logo-svg"));
        builder.CloseElement();
        builder.AddMarkupContent(14, "\n        ");

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "af-title");
        builder.OpenElement(17, "h2");
        builder.AddAttribute(18, "id", "af-title");
        builder.AddContent(19, "Pesagens AutoFood");
        builder.OpenComponent<PdvHelpButton>(20);
        builder.AddComponentParameter(21, "Topic", "autofood");
        builder.AddComponentParameter(22, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(23, "<p>Clique no prato aberto para lançar na venda com o peso e o valor da balança.</p>");
        builder.CloseElement();
        builder.AddMarkupContent(24, "\n        ");

        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "type", "button");
        builder.AddAttribute(27, "class", "af-btn af-ghost");
        // Refresh is blocked while the parent is reading, so the callback cannot be started again
        // during a read.
        builder.AddAttribute(28, "disabled", Busy);
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefresh));
        builder.AddAttribute(30, "title", "Atualizar");
        builder.AddMarkupContent(31, "↻ ");
        builder.AddMarkupContent(32, "<span>Atualizar</span>");
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n        ");

        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "type", "button");
        builder.AddAttribute(36, "class", "af-btn af-close");
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        builder.AddAttribute(38, "title", "Voltar à venda (Esc)");
        builder.AddMarkupContent(39, "← ");
        builder.AddMarkupContent(40, "<span>Voltar à venda</span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(41, "\n\n      ");

        // Filtros e pesquisa
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "af-toolbar");

        builder.OpenElement(44, "nav");
        builder.AddAttribute(45, "class", "af-filters");
        builder.AddAttribute(46, "aria-label", "Filtrar por status");
        // Chips are drawn in the order of the static Filters array, and the one whose key equals
        // Filter gets the active class.
        foreach (var option in Filters)
        {
            // The click lambda captures this iteration's key, so each chip sets its own filter.
            var key = option.Key;
            builder.OpenElement(47, "button");
            builder.AddAttribute(48, "type", "button");
            builder.AddAttribute(49, "class", $"af-chip af-chip-{option.Css} {(Filter == key ? "active" : "")}");
            // Only Filter changes here; the re-render that follows the event recomputes Shown with
            // the new status.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Filter = key; }));
            builder.AddContent(51, option.Label);
            builder.AddContent(52, " ");
            builder.OpenElement(53, "b");
            // The badge uses CountOf with the chip's key, so it counts all tickets of that status
            // regardless of the search.
            builder.AddContent(54, CountOf(key));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n        ");

        builder.OpenElement(56, "label");
        builder.AddAttribute(57, "class", "af-search");
        builder.AddMarkupContent(58, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m20 20-3.5-3.5\"></path></svg>\n          ");
        builder.OpenElement(59, "input");
        // Enter is handled in SearchKeyDown; other keys only reach the input binding below.
        builder.AddAttribute(60, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchKeyDown));
        builder.AddAttribute(61, "placeholder", "Nº da comanda (sem K), código K... ou valor (37,23)");
        builder.AddAttribute(62, "aria-label", "Pesquisar pesagem");
        builder.AddAttribute(63, "value", BindConverter.FormatValue(Search));
        // Together with SetUpdatesAttributeName this binds on oninput, so Search changes on every
        // keystroke and the grid filters as the user types.
        builder.AddAttribute(64, "oninput", EventCallback.Factory.CreateBinder(this, value => Search = value, Search));
        builder.SetUpdatesAttributeName("value");
        // Stores the rendered input so OnAfterRenderAsync can call FocusAsync on it.
        builder.AddElementReferenceCapture(65, element => SearchRef = element);
        builder.CloseElement();
        // The clear button appears only while some text is typed, including spaces alone, since
        // Length is checked without trimming.
        if (Search.Length > 0)
        {
            builder.OpenElement(66, "button");
            builder.AddAttribute(67, "type", "button");
            builder.AddAttribute(68, "class", "af-clear");
            builder.AddAttribute(69, "aria-label", "Limpar pesquisa");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSearch));
            builder.AddMarkupContent(71, "×");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        // Aviso da leitura das balanças
        if (!string.IsNullOrWhiteSpace(Message))
        {
            builder.OpenElement(72, "div");
            builder.AddAttribute(73, "class", "af-message");
            builder.OpenElement(74, "span");
            builder.AddContent(75, Message);
            builder.CloseElement();
            // The installer button is added only when the reading message is recognised as a
            // missing-engine error; other messages show just the text.
            if (AutoFoodDatabase.IsMissingEngine(Message))
            {
                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "type", "button");
                builder.AddAttribute(78, "class", "af-btn af-folder");
                builder.AddAttribute(79, "title", "Abrir no manual os instaladores e o passo a passo");
                // OpenUtilitiesPage runs directly in this component and does not go through a
                // parent callback.
                builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenUtilitiesPage));
                builder.AddMarkupContent(81, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M12 4v11m0 0-4-4m4 4 4-4M5 20h14\"></path></svg>");
                builder.AddMarkupContent(82, "<span>Baixar instaladores</span>");
                builder.CloseElement();
                // The reply from the last attempt to open the page stays under the button until
                // another click replaces it.
                if (FolderMessage.Length > 0)
                {
                    builder.OpenElement(83, "small");
                    builder.AddAttribute(84, "role", "status");
                    builder.AddContent(85, FolderMessage);
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        // Pratos
        builder.OpenElement(86, "div");
        builder.AddAttribute(87, "class", "af-grid");
        // The reading placeholder appears only when nothing is loaded yet; during a refresh with
        // tickets already loaded, the old cards stay visible.
        if (Busy && Tickets.Count == 0)
        {
            builder.AddMarkupContent(88, "<div class=\"af-empty\">Lendo as balanças…</div>");
        }
        else if (Visible && Shown.Count == 0)
        {
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "af-empty");
            builder.AddContent(91, Plate("af-empty-svg"));
            builder.OpenElement(92, "strong");
            builder.AddContent(93, EmptyText);
            builder.CloseElement();
            builder.CloseElement();
        }

        foreach (var ticket in Shown)
        {
            // Copied per card because the click lambdas below capture the ticket and its key for
            // this card.
            var current = ticket;
            // The same key identifies the card in SetKey and in MenuKey, so the open menu follows
            // the ticket even when the list reorders after a refresh.
            var key = KeyOf(current);

            builder.OpenElement(94, "article");
            builder.AddAttribute(95, "class", $"af-card af-{CssOf(current.Status)} {(MenuKey == key ? "menu-open" : "")}");
            // With SetKey, Blazor matches cards by ticket instead of by position, so a card's DOM
            // element is reused only for the same ticket.
            builder.SetKey(key);

            builder.OpenElement(96, "button");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "class", "af-card-main");
            // Only the tooltip depends on the status; the click below passes the ticket to
            // OnSelect whatever its status, and the parent decides what to do.
            builder.AddAttribute(99, "title", current.Status == AutoFoodStatus.Open
                ? "Lançar na venda"
                : "Somente pesagens abertas podem ser lançadas");
            builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnSelect.InvokeAsync(current)));
            // Stops the click from reaching the backdrop's CloseMenu, so launching a ticket leaves
            // any open menu state as it was.
            builder.AddEventStopPropagationAttribute(101, "onclick", true);

            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "af-card-top");
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "af-plate");
            builder.AddAttribute(106, "aria-hidden", "true");
            builder.AddContent(107, Plate("af-plate-svg"));
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                ");
            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "af-number");
            builder.AddMarkupContent(111, "<small>Comanda</small>");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "af-number-line");
            builder.OpenElement(114, "strong");
            builder.AddContent(115, current.Number);
            builder.CloseElement();
            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "af-status");
            builder.AddContent(118, AutoFoodStatus.Label(current.Status));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n              ");

            builder.OpenElement(120, "span");
            builder.AddAttribute(121, "class", "af-product-row");
            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "af-product");
            // Falls back to the product code when no name is set, for example "Produto 123".
            builder.AddContent(124, string.IsNullOrWhiteSpace(current.ProductName)
                ? "Produto " + current.ProductCode
                : current.ProductName);
            builder.CloseElement();
            // The price per kilogram is shown only when both values are positive, which also
            // avoids dividing by zero. For example, a value of 37.23 at 0.850 kg shows 43.80 per
            // kilogram in the current culture's currency format.
            if (current.Weight > 0m && current.Value > 0m)
            {
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "class", "af-kg");
                builder.AddContent(127, (current.Value / current.Weight).ToString("C2"));
                builder.AddContent(128, "/kg");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(129, "\n              ");

            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "af-values");
            builder.OpenElement(132, "span");
            builder.AddMarkupContent(133, "<small>Peso</small>");
            builder.OpenElement(134, "b");
            // Weight is shown with three decimals, such as 0.850 kg, using the culture's decimal
            // separator; zero or negative weights show a dash.
            builder.AddContent(135, current.Weight > 0m ? current.Weight.ToString("0.000") + " kg" : "—");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(136, "\n                ");
            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "af-value");
            builder.AddMarkupContent(139, "<small>Valor</small>");
            builder.OpenElement(140, "b");
            builder.AddContent(141, current.Value.ToString("C2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n              ");

            builder.OpenElement(143, "span");
            builder.AddAttribute(144, "class", "af-foot");
            builder.OpenElement(145, "span");
            builder.AddContent(146, current.Code);
            builder.CloseElement();
            builder.OpenElement(147, "span");
            // The scale name prefix is shown only with more than one scale, because with a single
            // scale it adds nothing.
            builder.AddContent(148, ScaleCount > 1 ? current.ScaleName + " · " : "");
            builder.AddContent(149, TimeOf(current));
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(150, "\n            ");

            builder.OpenElement(151, "button");
            builder.AddAttribute(152, "type", "button");
            builder.AddAttribute(153, "class", "af-more");
            builder.AddAttribute(154, "aria-label", "Ajustar status da comanda " + current.Code);
            builder.AddAttribute(155, "title", "Ajustar status");
            // Toggles this card's menu: clicking the same card again closes it, and clicking
            // another card moves it there.
            builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleMenu(key)));
            // Without this the click would bubble to the backdrop, and CloseMenu would undo the
            // toggle in the same interaction.
            builder.AddEventStopPropagationAttribute(157, "onclick", true);
            builder.AddMarkupContent(158, "⋮");
            builder.CloseElement();

            if (MenuKey == key)
            {
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "af-menu");
                builder.AddAttribute(161, "role", "menu");
                // Clicks inside the menu stay there, so a disabled item or the section labels do
                // not close it through the backdrop.
                builder.AddEventStopPropagationAttribute(162, "onclick", true);
                builder.AddMarkupContent(163, "<small>Ajustar status</small>");
                foreach (var status in AutoFoodStatus.All)
                {
                    var target = status;
                    builder.OpenElement(164, "button");
                    builder.AddAttribute(165, "type", "button");
                    builder.AddAttribute(166, "role", "menuitem");
                    // The ticket's current status is offered but disabled, so only an actual
                    // change can be sent.
                    builder.AddAttribute(167, "disabled", current.Status == target);
                    // ChangeStatusAsync closes the menu before passing the change to the parent.
                    builder.AddAttribute(168, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeStatusAsync(current, target)));
                    builder.OpenElement(169, "i");
                    builder.AddAttribute(170, "class", "af-dot af-" + CssOf(target));
                    builder.CloseElement();
                    builder.AddContent(171, AutoFoodStatus.Label(target));
                    builder.CloseElement();
                }
                builder.AddMarkupContent(172, "<small>Prato</small>\n                ");
                builder.OpenElement(173, "button");
                builder.AddAttribute(174, "type", "button");
                builder.AddAttribute(175, "role", "menuitem");
                // ShowImageAsync closes the menu, then asks the parent for the photo; the parent
                // shows the photo layer by setting ImageTicket.
                builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowImageAsync(current)));
                builder.AddMarkupContent(177, "<i class=\"af-dot af-photo\"></i>Exibir imagem");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
        builder.CloseElement();

        // Drawn after the grid and before the summary, inside the same section.
        if (!string.IsNullOrWhiteSpace(Notice))
        {
            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "af-notice");
            builder.AddAttribute(180, "role", "status");
            builder.AddContent(181, Notice);
            builder.CloseElement();
        }

        // Resumo
        builder.OpenElement(182, "footer");
        builder.AddAttribute(183, "class", "af-summary");
        builder.OpenElement(184, "span");
        // Count and total both come from Shown, so they follow the active chip and the search
        // text.
        builder.AddContent(185, Shown.Count);
        builder.AddContent(186, " pesagem(ns)");
        builder.CloseElement();
        builder.OpenElement(187, "span");
        builder.AddContent(188, "Total ");
        builder.OpenElement(189, "b");
        // Sums Value over the shown tickets and formats it as currency in the current culture.
        builder.AddContent(190, Shown.Sum(t => t.Value).ToString("C2"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Foto da comanda
        if (ImageTicket is { } photo)
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "af-photo-overlay");
            builder.AddAttribute(193, "role", "dialog");
            builder.AddAttribute(194, "aria-modal", "true");
            builder.AddAttribute(195, "aria-label", "Foto da comanda " + photo.Code);
            // A click on the dark area closes the photo, and stopping propagation keeps it from
            // also reaching the panel backdrop.
            builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseImage));
            builder.AddEventStopPropagationAttribute(197, "onclick", true);

            builder.OpenElement(198, "figure");
            builder.AddAttribute(199, "class", "af-photo");
            // Clicks on the photo and its caption stop here, so only the backdrop or the close
            // button closes the layer.
            builder.AddEventStopPropagationAttribute(200, "onclick", true);

            builder.OpenElement(201, "figcaption");
            builder.OpenElement(202, "span");
            builder.AddContent(203, "Comanda ");
            builder.OpenElement(204, "b");
            builder.AddContent(205, photo.Number);
            builder.CloseElement();
            builder.AddMarkupContent(206, " · ");
            builder.AddContent(207, photo.Code);
            builder.CloseElement();
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "type", "button");
            builder.AddAttribute(210, "class", "af-btn af-ghost");
            builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCloseImage));
            builder.AddMarkupContent(212, "× ");
            builder.AddMarkupContent(213, "<span>Fechar</span>");
            builder.CloseElement();
            builder.CloseElement();

            // Priority is loading first, then the image if a URL is set, then the parent's message
            // or a default "not found" text.
            if (ImageBusy)
            {
                builder.AddMarkupContent(214, "<div class=\"af-photo-empty\">Buscando a foto…</div>");
            }
            else if (!string.IsNullOrEmpty(ImageUrl))
            {
                builder.OpenElement(215, "img");
                builder.AddAttribute(216, "src", ImageUrl);
                builder.AddAttribute(217, "alt", "Foto do prato da comanda " + photo.Code);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(218, "div");
                builder.AddAttribute(219, "class", "af-photo-empty");
                builder.AddContent(220, string.IsNullOrWhiteSpace(ImageMessage) ? "Foto não encontrada." : ImageMessage);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs on every parameter pass, but resets the view only on the pass where Visible turns true,
    /// so refreshes while the panel is open keep the chip, search and menu.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Visible && !WasVisible)
        {
            // Guards against a null InitialSearch even though it is declared non-nullable, so
            // Search stays a non-null string for Trim and Length.
            Search = InitialSearch ?? "";
            // Each opening starts on the open weighings, whatever chip was active the last time.
            Filter = AutoFoodStatus.Open;
            MenuKey = "";
            FocusPending = true;
        }

        // Updated on every pass, including hidden ones, so the next change from false to true is
        // detected again.
        WasVisible = Visible;
    }

    /// <summary>
    /// O foco vai para a pesquisa depois do render que abriu o painel (ou limpou
    /// a pesquisa), quando o campo já existe na página.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Does nothing unless a focus request is pending and the panel is rendered, so ordinary
        // renders never steal focus.
        if (!FocusPending || !Visible) return;

        // Cleared before the await, so a render that happens during the focus call does not start
        // a second attempt.
        FocusPending = false;

        try
        {
            await SearchRef.FocusAsync();
        }
        catch
        {
            // FocusAsync pode falhar fora do WebView do MAUI; não é fatal.
        }
    }

    /// <summary>
    /// Abre no manual os instaladores e o passo a passo do FoodWin e guarda o
    /// retorno para exibir junto ao botão.
    /// </summary>
    private void OpenUtilitiesPage()
    {
        // Whatever text this returns is shown below the installer button on the next render.
        FolderMessage = AutoFoodDatabase.OpenUtilitiesPage();
    }

    /// <summary>
    /// Sets or clears the single open menu; only one card can have its menu open at a time.
    /// </summary>
    private void ToggleMenu(string key) => MenuKey = MenuKey == key ? "" : key;

    private void CloseMenu() => MenuKey = "";

    private void ClearSearch()
    {
        Search = "";
        // Puts focus back on the search box after the clear button was clicked.
        FocusPending = true;
    }

    /// <summary>Fecha o menu e repassa a troca de status.</summary>
    private async Task ChangeStatusAsync(AutoFoodTicket ticket, string status)
    {
        // Closed first, so the menu is already gone when the re-render after the parent's update
        // arrives.
        MenuKey = "";
        await OnChangeStatus.InvokeAsync((ticket, status));
    }

    /// <summary>Fecha o menu e pede a foto da comanda.</summary>
    private async Task ShowImageAsync(AutoFoodTicket ticket)
    {
        MenuKey = "";
        await OnShowImage.InvokeAsync(ticket);
    }

    /// <summary>
    /// Enter na pesquisa: com uma só pesagem aberta que bate com o texto, ela
    /// já é lançada. Com mais de uma, a lista fica esperando o clique.
    /// </summary>
    private async Task SearchKeyDown(KeyboardEventArgs e)
    {
        // Only Enter acts; every other key is ignored here.
        if (e.Key != "Enter") return;

        // Searches all tickets with an open status, ignoring the active chip, so Enter can launch
        // an open ticket even while the closed or canceled chip is selected.
        var only = Tickets
            .Where(t => t.Status == AutoFoodStatus.Open
                        && AutoFoodTicketRules.Matches(t, Search))
            .ToList();

        // With no match or several matches nothing happens, and the user has to click a card.
        if (only.Count == 1) await OnSelect.InvokeAsync(only[0]);
    }

    /// <summary>
    /// Ícone de prato visto de cima, com comida, garfo e faca.
    /// </summary>
    private static RenderFragment Plate(string css) => builder => { builder.OpenElement(221, "svg"); builder.AddAttribute(222, "class", css); builder.AddAttribute(223, "viewBox", "0 0 64 64"); builder.AddMarkupContent(224, "<ellipse cx=\"32\" cy=\"38\" rx=\"22\" ry=\"17\" fill=\"#e8eef7\" stroke=\"#263653\" stroke-width=\"2.5\"></ellipse>\n    <ellipse cx=\"32\" cy=\"36\" rx=\"14.5\" ry=\"10.5\" fill=\"#fff\" stroke=\"#263653\" stroke-width=\"2\"></ellipse>\n    <path d=\"M22 36c2-6 7-8 10-5 3-4 8-3 10 3-2 4-6 6-10 6s-8-1-10-4z\" fill=\"#ffb547\" stroke=\"#263653\" stroke-width=\"1.8\" stroke-linejoin=\"round\"></path>\n    <circle cx=\"27.5\" cy=\"33.5\" r=\"2.3\" fill=\"#3fb36b\" stroke=\"#263653\" stroke-width=\"1.2\"></circle>\n    <circle cx=\"36\" cy=\"32.5\" r=\"2\" fill=\"#e2524a\" stroke=\"#263653\" stroke-width=\"1.2\"></circle>\n    <path d=\"M3 10v6a3 3 0 0 0 6 0v-6M6 10v42\" fill=\"none\" stroke=\"#263653\" stroke-width=\"2\" stroke-linecap=\"round\"></path>\n    <path d=\"M61 10c-3 2-4 8-4 13h4v29\" fill=\"none\" stroke=\"#263653\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path>"); builder.CloseElement(); };

    /// <summary>Chip de filtro: status, rótulo e css.</summary>
    private sealed record FilterOption(string Key, string Label, string Css);
}
