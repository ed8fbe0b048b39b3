/*
 * Renders a delivery board as a hand-built Blazor render tree: a header with one chip per enabled
 * integration, one column per order status with a card per order, and modal dialogs for order
 * detail, courier choice, cancellation, store linking and delivery code. Orders come from
 * Store.ListAsync through Reload, which runs at start-up, after a failed save or service call, and
 * whenever Store raises Changed; the Ifood, NinetyNine and DeliveryApp services only trigger a
 * re-render through their Changed events. A card button either changes Status locally and saves it
 * through Persist, calls a service through IfoodAction (which uses the shared IfoodBusy flag to
 * allow one call at a time), or passes the order to a parent callback. Nullable fields such as
 * CourierFor, CancelFor and DeliverFor decide which dialog is shown, and the confirm handlers
 * clear them on success. A 30-second timer re-renders the board so the elapsed-time rings keep
 * moving, and Dispose detaches the event handlers and the timer.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Data;
using FenviBex.Models;

namespace FenviBex.Components;

/// <summary>
/// Quadro de delivery e retirada em colunas por etapa do pedido. Cada cartão
/// traz as ações do seu canal: iFood, 99Food, Zé Delivery, app próprio ou
/// pedido lançado no PDV.
/// </summary>
public class DeliveryBoard : ComponentBase, IDisposable
{
    /// <summary>
    /// Service for the Ifood channel. Its Enabled, Connected, StoreStatus and LastError drive the
    /// header chip, and its order methods are passed to IfoodAction as callbacks.
    /// </summary>
    [Inject] private IfoodService Ifood { get; set; } = null!;
    /// <summary>
    /// Service for the NinetyNine channel. It supplies the header chip's state and the confirm,
    /// ready, pickup, dispatch, delivery and cancellation calls behind that channel's card buttons.
    /// </summary>
    [Inject] private NinetyNineService NinetyNine { get; set; } = null!;
    /// <summary>
    /// Service for the DeliveryApp channel. It supplies the store open, pause and extra-time
    /// controls in the header menu, and the confirm and reject calls on new app orders.
    /// </summary>
    [Inject] private DeliveryAppService DeliveryApp { get; set; } = null!;

    /// <summary>
    /// Source of the order list and of Changed notifications. OnInitializedAsync subscribes to it
    /// straight away, so it must be set before the component initializes.
    /// </summary>
    [Parameter] public DeliveryStore Store { get; set; } = null!;

    /// <summary>
    /// Raised by the header's new-order button. The board itself never creates an order.
    /// </summary>
    [Parameter] public EventCallback OnNewOrder { get; set; }
    /// <summary>
    /// Raised by the settle button on delivered orders, and by Advance when it is called on an
    /// order that is already delivered.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnSettle { get; set; }
    /// <summary>
    /// Raised both by the production print button on preparing orders and by the slip reprint
    /// button on manual orders that are out.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnReprint { get; set; }
    /// <summary>
    /// Raised after ConfirmCourier has either dispatched the order through a marketplace service or
    /// set it to out and saved it. It is not raised when the marketplace call fails.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnDispatched { get; set; }
    /// <summary>
    /// Raised by Advance, MarkDelivered and ConfirmDeliverCode once an order counts as delivered.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnDelivered { get; set; }
    /// <summary>
    /// Raised by the link-products button. That button appears in the Ifood, NinetyNine and Ze
    /// branches whenever at least one item of the order is unlinked.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnLinkZe { get; set; }
    /// <summary>
    /// Raised after a successful confirm for Ifood, NinetyNine and DeliveryApp orders alike.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnIfoodConfirmed { get; set; }

    /// <summary>
    /// Shown in parentheses on the Ifood catalog button, and only when it is above zero.
    /// </summary>
    [Parameter] public int IfoodPendingCount { get; set; }

    /// <summary>
    /// Raised by the Ifood catalog button. That button is disabled while Ifood.CatalogBusy is set.
    /// </summary>
    [Parameter] public EventCallback OnIfoodCatalog { get; set; }
    /// <summary>
    /// Raised by the NinetyNine menu button. That button is disabled while NinetyNine.MenuBusy is
    /// set.
    /// </summary>
    [Parameter] public EventCallback OnNinetyNineMenu { get; set; }

    /// <summary>Confirmação automática dos pedidos. Com ela ligada em todas as
    /// integrações ativas, a coluna de novos só aparece quando há pedido novo.</summary>
    [Parameter] public bool IfoodAutoConfirm { get; set; }
    /// <summary>
    /// NinetyNine counterpart of IfoodAutoConfirm. Both flags are read only by AllAutoConfirm, and
    /// nothing here confirms an order on its own.
    /// </summary>
    [Parameter] public bool NinetyNineAutoConfirm { get; set; }
    /// <summary>
    /// Raised by the receipt button in the order detail dialog.
    /// </summary>
    [Parameter] public EventCallback<DeliveryOrder> OnPrintCoupon { get; set; }

    /// <summary>
    /// Candidate couriers. CourierList filters this to active users who have a courier profile, and
    /// falls back to every active user when none has one.
    /// </summary>
    [Parameter] public IReadOnlyList<PdvUser> Couriers { get; set; } = Array.Empty<PdvUser>();

    /// <summary>
    /// Id of the order whose detail dialog is open. Clicking a card sets it, and it is cleared by
    /// Act before any card action runs and by closing the dialog.
    /// </summary>
    string? ReceiptId;
    /// <summary>
    /// Order waiting for a courier choice. While it is non-null, the picker dialog is shown.
    /// </summary>
    DeliveryOrder? CourierFor;
    /// <summary>
    /// Periodic re-render timer, created only after the first Reload.
    /// </summary>
    Timer? timer;
    /// <summary>
    /// Id of the courier picked in the list. 0 means no pick, and typing a name in the
    /// other-courier field resets it to 0.
    /// </summary>
    long SelectedId;
    /// <summary>
    /// Whether the courier dropdown list is expanded.
    /// </summary>
    bool PickerOpen;
    /// <summary>
    /// Busy flag shared by every service call the board makes, not only Ifood ones. While it is
    /// set, IfoodAction returns false at once and most service buttons render disabled.
    /// </summary>
    bool IfoodBusy;
    /// <summary>
    /// Order being cancelled. While it is non-null, the cancellation dialog is shown.
    /// </summary>
    DeliveryOrder? CancelFor;
    /// <summary>
    /// Cancellation reasons for CancelFor. Null means they are still loading; an empty list means
    /// none are available or the load failed.
    /// </summary>
    List<IfoodCancellationReason>? CancelReasons;
    /// <summary>
    /// Whether the Ifood store-link dialog is open.
    /// </summary>
    bool IfoodLinkOpen;
    /// <summary>
    /// Code returned by StartLinkAsync. It is shown until CompleteIfoodLink succeeds or the dialog
    /// is reopened.
    /// </summary>
    IfoodUserCode? LinkCode;
    /// <summary>
    /// Merchant choices. They are set only when CompleteLinkAsync returns more than one merchant.
    /// </summary>
    List<IfoodMerchant>? LinkMerchants;
    /// <summary>
    /// Incremented after each store toggle. SetKey then rebuilds the checkbox, so its checked state
    /// follows IfoodStoreOpen again rather than the browser's own toggled state.
    /// </summary>
    int IfoodSwitchKey;
    DeliveryOrder? DeliverFor;
    /// <summary>
    /// Current order list, replaced as a whole by each successful Reload. Service calls and Persist
    /// also change these objects in place.
    /// </summary>
    List<DeliveryOrder> Orders = new();
    /// <summary>
    /// Board-level error from loading, saving or IfoodAction. Each successful save, load or service
    /// call clears it.
    /// </summary>
    string Error = "";
    /// <summary>
    /// Free-text courier name, used when no listed user is selected.
    /// </summary>
    string OtherCourier = "";
    /// <summary>
    /// Name of the integration whose menu is open; an empty string means none is open.
    /// </summary>
    string IntegrationMenu = "";
    /// <summary>
    /// Error shared by the cancel dialog, the link dialog and DeliveryApp actions. It shows at
    /// board level only when neither the cancel dialog nor the link dialog is open.
    /// </summary>
    string IfoodError = "";
    /// <summary>
    /// Code of the chosen cancellation reason; empty until the user picks one.
    /// </summary>
    string CancelCode = "";
    /// <summary>
    /// Authorization code typed in the link dialog and passed to CompleteLinkAsync.
    /// </summary>
    string AuthorizationCode = "";
    /// <summary>
    /// Error from the last store open/close toggle. While it is non-empty, the chip label reads as
    /// failed.
    /// </summary>
    string IfoodStoreError = "";
    /// <summary>
    /// Code typed in the NinetyNine delivery-code dialog.
    /// </summary>
    string DeliverCode = "";
    /// <summary>
    /// Error from the last delivery-code attempt, shown inside that dialog.
    /// </summary>
    string DeliverError = "";

    /// <summary>
    /// Looked up by id in the current Orders on every render. After a Reload the dialog shows the
    /// fresh copy, and it disappears when the order is no longer listed.
    /// </summary>
    FenviBex.Models.DeliveryOrder? Receipt =>
        ReceiptId == null ? null : Orders.FirstOrDefault(o => o.Id == ReceiptId);

    /// <summary>
    /// Runs every card action. It closes the detail dialog first, so an action started from inside
    /// it leaves the board showing the result, such as the courier dialog, rather than the old
    /// detail.
    /// </summary>
    async Task Act(Func<Task> action)
    {
        ReceiptId = null;
        await action();
    }

    /// <summary>
    /// Builds the action row for one order; unlinked is the number of items without IsLinked. The
    /// branches are checked in order: Ifood, NinetyNine, Ze, DeliveryApp orders still new, and then
    /// every other order, including app orders past new, which takes the manual flow. Each button
    /// has its own region number so diffing keeps buttons apart when conditions change.
    /// </summary>
    RenderFragment CardActions(FenviBex.Models.DeliveryOrder o, int unlinked) => builder =>
    {
        // Unlike the class-level Button, this adds the disabled attribute only when a value is
        // passed, and it routes the click through Act.
        void Button(int region, string kind, string text, Func<Task> action,
                    string? title = null, bool? disabled = null)
        {
            builder.OpenRegion(region);
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "type", "button");
            builder.AddAttribute(2, "class", $"delivery-btn {kind} small");
            if (disabled.HasValue) builder.AddAttribute(3, "disabled", disabled.Value);
            if (title != null) builder.AddAttribute(4, "title", title);
            builder.AddAttribute(5, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Act(action)));
            builder.AddContent(6, text);
            builder.CloseElement();
            builder.CloseRegion();
        }

        // Adds the link button only when unlinked is above zero, with the count in the label; for
        // example 2 unlinked items give a label ending in (2).
        void Link(int region)
        {
            if (unlinked > 0)
                Button(region, "ghost", $"Vincular produtos ({unlinked})", () => OnLinkZe.InvokeAsync(o));
        }

        // Adds the production button only while the order is preparing. Its label and tooltip
        // switch to reprint once ProductionPrinted is set.
        void Production(int region)
        {
            if (o.Status == "preparing")
                Button(region, "ghost", "🖨 " + (o.ProductionPrinted ? "Reimprimir" : "Produção"),
                       () => OnReprint.InvokeAsync(o),
                       o.ProductionPrinted ? "Reimprimir na produção" : "Enviar para a produção");
        }

        // Adds the settle button only on delivered orders. It is disabled when ReadyToSettle
        // fails, and its tooltip then gives the reason from SettleBlockReason.
        void Settle(int region)
        {
            if (o.Status == "delivered")
                Button(region, "primary", "Receber ›", () => OnSettle.InvokeAsync(o),
                       ReadyToSettle(o) ? "Receber o pedido" : SettleBlockReason(o), !ReadyToSettle(o));
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "delivery-card-actions");
        // Stops clicks on these buttons from reaching the card's own onclick, which would
        // otherwise reopen the detail dialog.
        builder.AddEventStopPropagationAttribute(2, "onclick", true);

        if (o.IsIfood)
        {
            Link(10);
            // Cancelling is possible while the order is new, preparing or ready. It is labelled as
            // a refusal while the order is still new.
            if (o.Status is "new" or "preparing" or "ready")
                Button(11, "ghost", o.Status == "new" ? "Recusar" : "Cancelar", () => OpenIfoodCancel(o),
                       "Cancelar o pedido no iFood", IfoodBusy);
            Production(12);
            if (o.Status == "new")
                Button(13, "primary", "Confirmar ›", () => IfoodConfirm(o), disabled: IfoodBusy);
            if (o.Status == "preparing")
                Button(14, "primary", "Pronto ›", () => IfoodAction(o, Ifood.ReadyAsync), disabled: IfoodBusy);
            // For a ready order, Advance opens the courier picker, and the dispatch call happens
            // in ConfirmCourier.
            if (o.Status == "ready" && o.OwnCourier)
                Button(15, "primary", "Saiu para entrega ›", () => Advance(o), disabled: IfoodBusy);
            // Without its own courier, a ready order can be marked delivered directly in the PDV;
            // orders that are out get the same button.
            if ((o.Status == "ready" && !o.OwnCourier) || o.Status == "out")
                Button(16, "primary", "Entregue ›", () => MarkDelivered(o), "Marcar como entregue no PDV");
            Settle(17);
        }
        else if (o.IsNinetyNine)
        {
            Link(20);
            // While a cancellation answer is pending, accept and deny buttons replace the normal
            // cancel button.
            if (NinetyNineOrderMapper.AwaitingCancellationAnswer(o))
            {
                Button(21, "ghost", "Recusar cancelamento",
                       () => IfoodAction(o, NinetyNine.DenyCancellationAsync),
                       "O pedido continua; o 99Food avisa o cliente", IfoodBusy);
                Button(22, "primary", "Aceitar cancelamento",
                       () => IfoodAction(o, NinetyNine.AcceptCancellationAsync),
                       "Cancela o pedido no 99Food", IfoodBusy);
            }
            else if (o.Status is "new" or "preparing" or "ready")
            {
                Button(23, "ghost", o.Status == "new" ? "Recusar" : "Cancelar", () => OpenIfoodCancel(o),
                       "Cancelar o pedido no 99Food", IfoodBusy);
            }
            Production(24);
            if (o.Status == "new")
                Button(25, "primary", "Confirmar ›", () => NinetyNineConfirm(o), disabled: IfoodBusy);
            if (o.Status == "preparing")
                Button(26, "primary", "Pronto ›", () => IfoodAction(o, NinetyNine.ReadyAsync), disabled: IfoodBusy);
            // A ready takeout order is closed by a pickup call. Otherwise a ready order with its
            // own courier goes through the courier picker.
            if (o.Status == "ready" && o.IsTakeout)
                Button(27, "primary", "Retirado ›", () => IfoodAction(o, NinetyNine.PickedUpAsync),
                       "O cliente retirou o pedido no balcão", IfoodBusy);
            else if (o.Status == "ready" && o.OwnCourier)
                Button(28, "primary", "Saiu para entrega ›", () => Advance(o), disabled: IfoodBusy);
            // An order that is out with its own courier needs the customer's code, entered in
            // DeliverDialog. The other delivery cases are marked locally by MarkDelivered.
            if (o.Status == "out" && o.OwnCourier)
                Button(29, "primary", "Entregue ›", () => OpenDeliverCode(o),
                       "Informar ao 99Food que o pedido foi entregue", IfoodBusy);
            else if ((o.Status == "ready" && !o.OwnCourier && !o.IsTakeout) || o.Status == "out")
                Button(30, "primary", "Entregue ›", () => MarkDelivered(o), "Marcar como entregue no PDV");
            Settle(31);
        }
        else if (o.IsZe)
        {
            Link(40);
            // Ze orders only get a local advance, from preparing to out and from out to delivered,
            // through AdvanceZe.
            if (o.Status is "preparing" or "out")
                Button(41, "primary", AdvanceLabel(o.Status), () => AdvanceZe(o),
                       "Antecipar a etapa no PDV sem esperar o Zé");
            Settle(42);
        }
        else if (o.IsApp && o.Status == "new")
        {
            // New app orders can only be rejected or confirmed. Once they leave new they fall into
            // the manual branch below.
            Button(50, "ghost", "Recusar", () => IfoodAction(o, DeliveryApp.RejectAsync),
                   "Recusar o pedido e avisar o cliente no app", IfoodBusy);
            Button(51, "primary", "Confirmar ›", () => DeliveryAppConfirm(o), disabled: IfoodBusy);
        }
        else
        {
            // Manual flow: the status moves locally through Advance and MoveBack and is saved by
            // Persist.
            Production(60);
            if (o.Status == "out")
                Button(61, "ghost", "🖨 Comanda", () => OnReprint.InvokeAsync(o), "Reimprimir a comanda de entrega");
            // The back button is hidden only while preparing. MoveBack sends new, ready and any
            // other status it does not map to preparing.
            if (o.Status != "preparing")
                Button(62, "ghost", "↩", () => MoveBack(o), "Voltar etapa");
            // Hidden once the order is paid. On a delivered order the label reads settle and
            // Advance raises OnSettle.
            if (o.Status != "paid")
                Button(63, "primary", AdvanceLabel(o.Status), () => Advance(o));
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Lays out the header, the error lines, the status columns and then whichever dialogs are
    /// active. Each top-level block has a fixed sequence number so diffing stays stable as blocks
    /// appear and disappear.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "delivery-board");

        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "delivery-head");
        Text(builder, 4, "h2", "delivery-title", "Delivery");
        Button(builder, 5, "delivery-btn primary", "+ Novo pedido", () => OnNewOrder.InvokeAsync());
        // The chip's on/off colour comes from IfoodStoreOpen, and its tooltip lists the merchant,
        // any error, the store message and the last poll time.
        if (Ifood.Enabled)
        {
            Integration(builder, 6, "ifood", "iFood · " + IfoodStoreLabel, IfoodStoreOpen, IfoodStatusTitle, b =>
            {
                if (Ifood.Connected)
                {
                    b.OpenElement(0, "label");
                    b.AddAttribute(1, "class", "delivery-switch");
                    // Keyed by IfoodSwitchKey so the checkbox is recreated after each toggle
                    // attempt, whether it succeeded or failed.
                    b.SetKey(IfoodSwitchKey);
                    b.OpenElement(2, "input");
                    b.AddAttribute(3, "type", "checkbox");
                    b.AddAttribute(4, "checked", IfoodStoreOpen);
                    b.AddAttribute(5, "disabled", Ifood.StoreBusy);
                    // ToggleIfoodStore reads the new checked value from the change event.
                    b.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleIfoodStore));
                    b.CloseElement();
                    b.AddContent(7, " Loja aberta no iFood");
                    b.CloseElement();
                    if (IfoodStoreError.Length > 0) Text(b, 8, "p", "delivery-error", IfoodStoreError);
                    // The button is disabled while a catalog upload runs, and its progress text
                    // shows underneath.
                    Button(b, 9, "delivery-btn ghost", "Cardápio iFood" + (IfoodPendingCount > 0 ? $" ({IfoodPendingCount})" : ""),
                           () => OnIfoodCatalog.InvokeAsync(), Ifood.CatalogBusy, "Enviar produtos, preços e pausas ao iFood");
                    if (Ifood.CatalogBusy) Text(b, 10, "p", "delivery-muted", Ifood.CatalogProgress);
                }
                // This button opens the link dialog whether or not the store is connected; only
                // the label differs.
                Button(b, 11, "delivery-btn ghost", Ifood.Connected ? "Vínculo da loja" : "Conectar loja", OpenIfoodLink);
            });
        }
        if (NinetyNine.Enabled)
        {
            // The chip is on only when the last NinetyNine call left no error. Its tooltip shows
            // that error, or else the last poll time from PollTitle.
            Integration(builder, 7, "99", "99Food", NinetyNine.LastError.Length == 0,
                NinetyNine.LastError.Length > 0 ? NinetyNine.LastError : PollTitle("99Food", NinetyNine.LastPollAt), b =>
                    Button(b, 0, "delivery-btn ghost", NinetyNine.MenuBusy ? "Enviando cardápio..." : "Cardápio 99Food",
                           () => OnNinetyNineMenu.InvokeAsync(), NinetyNine.MenuBusy));
        }
        if (DeliveryApp.Enabled)
        {
            // Paused only while PausedUntil lies in the future, so an expired pause reads as not
            // paused without any call.
            var paused = DeliveryApp.PausedUntil is { } until && until > DateTimeOffset.Now;
            // Closed takes precedence over paused in the label. The chip is on only when the store
            // is open, not paused and error-free.
            Integration(builder, 8, "app", "App · " + (!DeliveryApp.StoreOpen ? "Fechado" : paused ? "Pausado" : "Aberto"),
                DeliveryApp.StoreOpen && !paused && DeliveryApp.LastError.Length == 0,
                DeliveryApp.LastError.Length > 0 ? DeliveryApp.LastError : PollTitle("app", DeliveryApp.LastPollAt), b =>
                {
                    Button(b, 0, "delivery-btn ghost", DeliveryApp.StoreOpen ? "Fechar a loja no app" : "Abrir a loja no app",
                           () => DeliveryAppAct(() => DeliveryApp.SetStoreOpenAsync(!DeliveryApp.StoreOpen)));
                    if (paused)
                    {
                        Text(b, 1, "p", "delivery-muted", $"Pausado até {DeliveryApp.PausedUntil:HH:mm}");
                        // A pause of 0 minutes is how the menu resumes the store immediately.
                        Button(b, 2, "delivery-btn ghost", "Retomar agora", () => DeliveryAppAct(() => DeliveryApp.PauseAsync(0)));
                    }
                    else
                    {
                        Button(b, 3, "delivery-btn ghost", "Pausar 30 min", () => DeliveryAppAct(() => DeliveryApp.PauseAsync(30)));
                    }
                    // Both prazo buttons go through DeliveryAppAct, so any failure lands in
                    // IfoodError.
                    Button(b, 4, "delivery-btn ghost", "+15 min no prazo", () => DeliveryAppAct(() => DeliveryApp.SetExtraTimeAsync(15)));
                    Button(b, 5, "delivery-btn ghost", "Prazo normal", () => DeliveryAppAct(() => DeliveryApp.SetExtraTimeAsync(0)));
                });
        }
        builder.CloseElement();

        if (Error.Length > 0) Text(builder, 12, "div", "delivery-error", Error);
        // When the cancel or link dialog is open, IfoodError is shown inside that dialog instead,
        // so it is not shown twice.
        if (IfoodError.Length > 0 && CancelFor == null && !IfoodLinkOpen) Text(builder, 13, "div", "delivery-error", IfoodError);

        // Colunas por etapa; clicar nelas fecha o menu de integração aberto.
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "delivery-columns");
        // The handler is attached only while a menu is open, so clicking anywhere in the columns
        // closes it.
        if (IntegrationMenu.Length > 0) builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseIntegrationMenu));
        foreach (var status in Columns)
        {
            // Orders whose status is not in Columns appear in no column.
            var orders = Orders.Where(o => o.Status == status).ToList();
            builder.OpenElement(17, "section");
            builder.AddAttribute(18, "class", "delivery-col");
            builder.AddAttribute(19, "data-status", status);
            // Keyed by status so a column keeps its DOM identity when the set of columns changes,
            // for example when new is added or removed.
            builder.SetKey(status);
            Text(builder, 20, "h3", "delivery-col-title", $"{DeliveryStatus.Label(status)} ({orders.Count})");
            foreach (var o in orders) Card(builder, 21, o);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Each dialog has its own sequence number and state field, so more than one can render in
        // the same pass.
        if (Receipt is { } receipt) Dialog(builder, 22, $"Pedido #{receipt.Number}", () => ReceiptId = null, b => Detail(b, receipt));
        if (CourierFor is { } courierFor) Dialog(builder, 23, $"Quem vai entregar o pedido #{courierFor.Number}?", () => CourierFor = null, CourierPicker);
        if (CancelFor is { } cancelFor) Dialog(builder, 24, $"Cancelar o pedido #{cancelFor.Number} no {cancelFor.PlatformName}", () => CancelFor = null, CancelDialog);
        if (IfoodLinkOpen) Dialog(builder, 25, "Conectar a loja ao iFood", () => IfoodLinkOpen = false, LinkDialog);
        if (DeliverFor is { } deliverFor) Dialog(builder, 26, $"Entregar o pedido #{deliverFor.Number} no 99Food", () => DeliverFor = null, DeliverDialog);

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one order card inside its own region, so every card in the loop can share the
    /// caller's sequence number.
    /// </summary>
    void Card(RenderTreeBuilder b, int seq, DeliveryOrder o)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "article");
        // The late class follows IsLate, so delivered and paid orders are never marked late.
        b.AddAttribute(1, "class", "delivery-card" + (IsLate(o) ? " late" : ""));
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ReceiptId = o.Id));
        // Keyed by order id so cards keep their identity when orders move between columns or
        // Reload replaces the objects.
        b.SetKey(o.Id);

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "delivery-ring " + RingTone(o));
        // Passes RingPercent as the CSS variable --p; for example 20 minutes into a 45-minute
        // window gives --p:44.
        b.AddAttribute(5, "style", $"--p:{RingPercent(o)}");
        b.AddAttribute(6, "title", Elapsed(o));
        Text(b, 7, "b", "", RingValue(o));
        Text(b, 8, "small", "", RingUnit(o));
        b.CloseElement();

        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "delivery-card-main");
        // Ze cards show the formatted external number in place of the PDV number.
        Text(b, 11, "strong", "delivery-card-number", o.IsZe ? "Zé " + FormatZeNumber(o.ExternalNumber) : $"#{o.Number}");
        // The platform tag is skipped for Ze because the number line already names it.
        if (o.PlatformName.Length > 0 && !o.IsZe)
            Text(b, 12, "span", "delivery-platform " + o.Source, o.PlatformName + (o.ExternalNumber.Length > 0 ? " " + o.ExternalNumber : ""));
        // Joins the first name with Retirada or the neighbourhood and drops empty parts; for
        // example name "Ana Lima" and address "Rua A, 10 - Centro - Cidade" give "Ana · Centro".
        Text(b, 13, "div", "delivery-card-customer",
             string.Join(" · ", new[] { FirstName(o.CustomerName), o.IsTakeout ? "Retirada" : Neighborhood(o.Address) }.Where(x => x.Length > 0)));
        b.CloseElement();
        Text(b, 14, "div", "delivery-card-total", Money(o.Total));

        if (o.ExternalAlert.Length > 0) Text(b, 15, "p", "delivery-alert", o.ExternalAlert);
        if (o.ScheduledFor is { } scheduled) Text(b, 16, "p", "delivery-muted", $"Agendado para {scheduled.ToLocalTime():dd/MM HH:mm}");
        if (o.Status == "new" && o.ConfirmBy is { } confirmBy) Text(b, 17, "p", "delivery-muted", $"Confirmar até {confirmBy.ToLocalTime():HH:mm}");
        if (o.PickupCode.Length > 0) Text(b, 18, "p", "delivery-muted", "Código de coleta: " + o.PickupCode);
        if (CourierLine(o) is { Length: > 0 } courier) Text(b, 19, "p", "delivery-courier", courier);
        // The unlinked item count decides whether CardActions shows the link button.
        b.AddContent(20, CardActions(o, o.Items.Count(i => !i.IsLinked)));
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Body of the order detail dialog: summary line, contact, address, notes, an item table,
    /// totals, payment and the same actions as the card.
    /// </summary>
    void Detail(RenderTreeBuilder b, DeliveryOrder o)
    {
        // Empty parts are dropped, so an order without a platform or external number shows just
        // its status and elapsed time.
        Text(b, 0, "p", "delivery-muted", string.Join(" · ", new[] { o.PlatformName, o.ExternalNumber, DeliveryStatus.Label(o.Status), Elapsed(o) }.Where(x => x.Length > 0)));
        Text(b, 1, "p", "", string.Join(" · ", new[] { o.CustomerName, o.Phone }.Where(x => x.Length > 0)));
        Text(b, 2, "p", "", o.Address);
        if (o.Notes.Length > 0) Text(b, 3, "p", "delivery-muted", o.Notes);
        b.OpenElement(4, "table");
        b.AddAttribute(5, "class", "delivery-items");
        foreach (var i in o.Items)
        {
            b.OpenElement(6, "tr");
            Text(b, 7, "td", "", Qty(i.Quantity) + "x");
            // Unlinked items get a highlight class and a suffix, so they match the count on the
            // link button.
            Text(b, 8, "td", i.IsLinked ? "" : "delivery-unlinked", i.Name + (i.Details.Length > 0 ? " — " + i.Details : "") + (i.IsLinked ? "" : " (sem vínculo)"));
            Text(b, 9, "td", "num", Num(i.Total));
            b.CloseElement();
        }
        b.CloseElement();
        if (o.Discount > 0) Text(b, 10, "p", "num", "Desconto: -" + Num(o.Discount));
        if (o.Fee > 0) Text(b, 11, "p", "num", "Taxa de entrega: " + Num(o.Fee));
        Text(b, 12, "p", "num delivery-total", "Total: " + Money(o.Total));
        // The change amount is appended only when ChangeFor is above zero.
        Text(b, 13, "p", "", o.PaymentMethod + (o.ChangeFor > 0 ? " · troco para " + Money(o.ChangeFor) : ""));
        Button(b, 14, "delivery-btn ghost", "🖨 Cupom", () => OnPrintCoupon.InvokeAsync(o), title: "Imprimir o cupom do pedido");
        // Clicking any of these runs Act, which closes this detail dialog before the action runs.
        b.AddContent(15, CardActions(o, o.Items.Count(i => !i.IsLinked)));
    }

    /// <summary>
    /// Body of the courier dialog: a dropdown of CourierList, a free-text name, and a footer that
    /// confirms through ConfirmCourier.
    /// </summary>
    void CourierPicker(RenderTreeBuilder b)
    {
        // Explains the fallback in which CourierList holds every active user because no active
        // user has a courier profile.
        if (ShowingAllUsers) Text(b, 0, "p", "delivery-muted", "Nenhum usuário com perfil de entregador: mostrando todos.");
        // The label shows the picked courier's name, or a prompt while Selected is null.
        Button(b, 1, "delivery-picker", Selected?.Name ?? "Escolha o entregador ▾", () => PickerOpen = !PickerOpen);
        if (PickerOpen)
        {
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "delivery-picker-list");
            foreach (var u in CourierList) Button(b, 4, u.Id == SelectedId ? "selected" : "", u.Name, () => Choose(u));
            b.CloseElement();
        }
        // Typing a name clears any picked user, so the typed name wins in ConfirmCourier.
        Input(b, 5, "Outro entregador", OtherCourier, v => { OtherCourier = v; SelectedId = 0; });
        // Confirm is disabled while a call is busy, or while there is neither a picked user nor a
        // non-blank typed name.
        Footer(b, 6, "Voltar", () => CourierFor = null, "Saiu para entrega ›", ConfirmCourier,
               IfoodBusy || (Selected == null && OtherCourier.Trim().Length == 0));
    }

    /// <summary>
    /// Body of the cancellation dialog, covering the loading, empty and list states of
    /// CancelReasons.
    /// </summary>
    void CancelDialog(RenderTreeBuilder b)
    {
        if (CancelReasons == null) Text(b, 0, "p", "delivery-muted", "Carregando os motivos...");
        else if (CancelReasons.Count == 0) Text(b, 1, "p", "delivery-muted", "Nenhum motivo de cancelamento disponível.");
        else
        {
            b.OpenElement(2, "select");
            // Bound to CancelCode, so the empty first option stays shown until a reason is picked.
            b.AddAttribute(3, "value", CancelCode);
            b.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CancelCode = e.Value?.ToString() ?? ""));
            b.OpenElement(5, "option");
            b.AddAttribute(6, "value", "");
            b.AddContent(7, "Escolha o motivo");
            b.CloseElement();
            foreach (var r in CancelReasons)
            {
                b.OpenElement(8, "option");
                b.AddAttribute(9, "value", r.Code);
                b.AddContent(10, r.Description);
                b.CloseElement();
            }
            b.CloseElement();
        }
        if (IfoodError.Length > 0) Text(b, 11, "p", "delivery-error", IfoodError);
        // Confirm is disabled until a reason is picked, and while any call is busy.
        Footer(b, 12, "Voltar", () => CancelFor = null, "Cancelar o pedido", ConfirmIfoodCancel, IfoodBusy || CancelCode.Length == 0);
    }

    /// <summary>
    /// Body of the link dialog. It shows the connected merchant, and then either the merchant
    /// choice, the generate-code step, or the code and authorization-code step.
    /// </summary>
    void LinkDialog(RenderTreeBuilder b)
    {
        if (Ifood.Connected)
        {
            Text(b, 0, "p", "", "Loja conectada: " + Ifood.MerchantName);
            Button(b, 1, "delivery-btn ghost", "Desconectar", DisconnectIfood, IfoodBusy);
        }
        // The merchant list takes precedence; it is set only after a link completed with more than
        // one merchant.
        if (LinkMerchants != null)
        {
            Text(b, 2, "p", "", "Escolha a loja deste PDV:");
            foreach (var m in LinkMerchants) Button(b, 3, "delivery-btn ghost", m.Name, () => ChooseMerchant(m), IfoodBusy);
        }
        else if (LinkCode == null)
        {
            Text(b, 4, "p", "delivery-muted", "Gere um código e digite-o no Portal do Parceiro do iFood para autorizar o PDV.");
            Button(b, 5, "delivery-btn primary", "Gerar código", StartIfoodLink, IfoodBusy);
        }
        else
        {
            // Shows the user code to type in the partner portal, with its local expiry time.
            Text(b, 6, "p", "delivery-code", LinkCode.UserCode);
            Text(b, 7, "p", "delivery-muted", $"Válido até {LinkCode.ExpiresAt.ToLocalTime():HH:mm}. Depois de autorizar, cole aqui o código de autorização.");
            Button(b, 8, "delivery-btn ghost", "Abrir o Portal do Parceiro", OpenPortal);
            Input(b, 9, "Código de autorização", AuthorizationCode, v => AuthorizationCode = v);
            // Disabled while the authorization code is blank or a call is busy.
            Button(b, 10, "delivery-btn primary", "Concluir", CompleteIfoodLink, IfoodBusy || AuthorizationCode.Trim().Length == 0);
        }
        if (IfoodError.Length > 0) Text(b, 11, "p", "delivery-error", IfoodError);
    }

    /// <summary>
    /// Body of the NinetyNine delivery-code dialog. Submitting goes to ConfirmDeliverCode.
    /// </summary>
    void DeliverDialog(RenderTreeBuilder b)
    {
        Text(b, 0, "p", "delivery-muted", "Informe o código que o cliente recebeu no app do 99Food.");
        Input(b, 1, "Código de entrega", DeliverCode, v => DeliverCode = v);
        if (DeliverError.Length > 0) Text(b, 2, "p", "delivery-error", DeliverError);
        Footer(b, 3, "Voltar", () => DeliverFor = null, "Entregue ›", ConfirmDeliverCode, IfoodBusy);
    }

    /// <summary>
    /// Renders one header chip with a dropdown menu. The menu builder runs only while
    /// IntegrationMenu equals this name, and its region lets each menu number its own content from
    /// 0.
    /// </summary>
    void Integration(RenderTreeBuilder b, int seq, string name, string label, bool ok, string title, Action<RenderTreeBuilder> menu)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "delivery-integration");
        // Clicking the chip toggles this menu; opening one menu closes any other because
        // IntegrationMenu holds a single name.
        Button(b, 2, "delivery-chip " + (ok ? "on" : "off"), label, () => ToggleIntegrationMenu(name), title: title);
        if (IntegrationMenu == name)
        {
            b.OpenElement(3, "div");
            b.AddAttribute(4, "class", "delivery-menu");
            b.OpenRegion(5);
            menu(b);
            b.CloseRegion();
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Renders a modal shell. Clicking the overlay or the close button runs close, and the body
    /// goes in a nested region with its own sequence numbers.
    /// </summary>
    void Dialog(RenderTreeBuilder b, int seq, string title, Action close, Action<RenderTreeBuilder> body)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "delivery-overlay");
        b.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, close));
        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "delivery-dialog");
        b.AddAttribute(5, "role", "dialog");
        // Stops clicks inside the dialog from reaching the overlay, which would close it.
        b.AddEventStopPropagationAttribute(6, "onclick", true);
        b.OpenElement(7, "header");
        Text(b, 8, "h3", "", title);
        Button(b, 9, "delivery-close", "✕", close, title: "Fechar");
        b.CloseElement();
        b.OpenRegion(10);
        body(b);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Back and confirm button pair. Only the confirm button can be disabled.
    /// </summary>
    void Footer(RenderTreeBuilder b, int seq, string back, Action onBack, string confirm, Func<Task> onConfirm, bool disabled)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "footer");
        b.AddAttribute(1, "class", "delivery-dialog-actions");
        Button(b, 2, "delivery-btn ghost", back, onBack);
        Button(b, 3, "delivery-btn primary", confirm, onConfirm, disabled);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Text input with one-way binding: oninput pushes each keystroke through set, and a null event
    /// value becomes an empty string.
    /// </summary>
    void Input(RenderTreeBuilder b, int seq, string placeholder, string value, Action<string> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "class", "delivery-input");
        b.AddAttribute(2, "placeholder", placeholder);
        b.AddAttribute(3, "value", value);
        b.AddAttribute(4, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => set(e.Value?.ToString() ?? "")));
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Async click overload, wrapped in an EventCallback so Blazor re-renders after the task
    /// completes.
    /// </summary>
    void Button(RenderTreeBuilder b, int seq, string cls, string text, Func<Task> action, bool disabled = false, string? title = null)
        => Button(b, seq, cls, text, EventCallback.Factory.Create<MouseEventArgs>(this, action), disabled, title);

    /// <summary>
    /// Sync click overload for simple state changes such as closing a dialog.
    /// </summary>
    void Button(RenderTreeBuilder b, int seq, string cls, string text, Action action, bool disabled = false, string? title = null)
        => Button(b, seq, cls, text, EventCallback.Factory.Create<MouseEventArgs>(this, action), disabled, title);

    /// <summary>
    /// Always writes the disabled attribute; Blazor leaves a false boolean attribute out of the
    /// DOM.
    /// </summary>
    static void Button(RenderTreeBuilder b, int seq, string cls, string text, EventCallback<MouseEventArgs> action, bool disabled, string? title)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "button");
        b.AddAttribute(1, "type", "button");
        b.AddAttribute(2, "class", cls);
        b.AddAttribute(3, "disabled", disabled);
        if (title != null) b.AddAttribute(4, "title", title);
        b.AddAttribute(5, "onclick", action);
        b.AddContent(6, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Writes a single element with text content, and leaves out the class attribute when cls is
    /// empty.
    /// </summary>
    static void Text(RenderTreeBuilder b, int seq, string tag, string cls, string text)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, tag);
        if (cls.Length > 0) b.AddAttribute(1, "class", cls);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Tooltip text with the last poll time, or a waiting message before the first poll.
    /// </summary>
    static string PollTitle(string name, DateTimeOffset? at) =>
        at is { } polled ? $"Última consulta ao {name} às {polled:HH:mm:ss}" : $"Aguardando a primeira consulta ao {name}";

    /// <summary>
    /// Late means past ExpectedAt while not yet delivered or paid. An order without ExpectedAt is
    /// never late.
    /// </summary>
    static bool IsLate(DeliveryOrder o) =>
        o.Status != "paid" && o.Status != "delivered"
        && o.ExpectedAt is { } expected && expected < DateTimeOffset.Now;

    /// <summary>
    /// Elapsed share of the expected window, from 4 to 100. The window is ExpectedAt minus
    /// CreatedAt, or 45 minutes when ExpectedAt is missing or not after creation. For example, 20
    /// minutes elapsed with no ExpectedAt gives 20/45 = 44; 40 minutes into a 30-minute window
    /// gives 133, clamped to 100.
    /// </summary>
    static int RingPercent(DeliveryOrder o)
    {
        var total = o.ExpectedAt is { } expected && expected > o.CreatedAt
            ? (expected - o.CreatedAt).TotalMinutes
            : 45d;
        return (int)Math.Clamp((DateTimeOffset.Now - o.CreatedAt).TotalMinutes / total * 100d, 4d, 100d);
    }

    /// <summary>
    /// Late wins over progress. Otherwise the ring is ok below 70 percent and warn from 70 up.
    /// </summary>
    static string RingTone(DeliveryOrder o) =>
        IsLate(o) ? "late" : RingPercent(o) < 70 ? "ok" : "warn";

    /// <summary>
    /// Elapsed time for the ring centre: 75 minutes gives "1h15" and 12.7 minutes gives "12". A
    /// CreatedAt in the future shows as "0".
    /// </summary>
    static string RingValue(DeliveryOrder o)
    {
        var elapsed = DateTimeOffset.Now - o.CreatedAt;
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h{elapsed.Minutes:00}"
            : ((int)Math.Max(0, elapsed.TotalMinutes)).ToString();
    }

    /// <summary>
    /// The unit is empty when RingValue already uses the hour format.
    /// </summary>
    static string RingUnit(DeliveryOrder o) =>
        (DateTimeOffset.Now - o.CreatedAt).TotalHours >= 1 ? "" : "min";

    /// <summary>
    /// Courier caption under the card, shown only for out and delivered orders.
    /// </summary>
    static string CourierLine(DeliveryOrder o)
    {
        var name = o.CourierName.Trim();
        return o.Status switch
        {
            "out" => name.Length > 0
                ? name + (o.IsZe && o.ExternalStatus.Contains("PICKED", StringComparison.OrdinalIgnoreCase)
                    ? " retirou" : " a caminho")
                : "A caminho",
            "delivered" when name.Length > 0 => name + " entregou",
            _ => ""
        };
    }

    /// <summary>
    /// Splits on " - " and takes the second-to-last part when there are three or more: "Rua A, 10 -
    /// Centro - Cidade" gives "Centro", "Rua A - Centro" gives "Centro", and an address without the
    /// separator gives "".
    /// </summary>
    static string Neighborhood(string address)
    {
        var parts = address.Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length >= 3) return parts[^2];
        return parts.Length == 2 ? parts[1] : "";
    }

    /// <summary>
    /// First space-separated word of the trimmed name, or "" for a blank name.
    /// </summary>
    static string FirstName(string name)
    {
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : "";
    }

    /// <summary>
    /// Whole quantities print without decimals, 2.000 giving "2"; fractional ones keep up to three
    /// decimals in the current culture, 1.25 giving 1.25 with its separator.
    /// </summary>
    static string Qty(decimal q) =>
        q % 1 == 0 ? ((int)q).ToString() : q.ToString("0.###");

    /// <summary>
    /// Always pt-BR with two decimals, so 1234.5 prints as 1.234,50.
    /// </summary>
    static string Num(decimal v) =>
        v.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Subscribes before the first Reload, so a change raised during the load still triggers a
    /// refresh.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Store.Changed += OnStoreChanged;
        Ifood.Changed += OnIfoodChanged;
        NinetyNine.Changed += OnIfoodChanged;
        DeliveryApp.Changed += OnIfoodChanged;
        await Reload();
        // Atualiza o cronômetro de cada cartão.
        timer = new Timer(_ => InvokeAsync(StateHasChanged),
                          null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Loads all orders from Store. On failure the previous Orders stay in place and Error explains
    /// why.
    /// </summary>
    async Task Reload()
    {
        try
        {
            Orders = await Store.ListAsync();
            Error = "";
        }
        catch (Exception ex)
        {
            Error = "Não foi possível carregar os pedidos: " + ex.Message;
        }
    }

    /// <summary>
    /// Próxima etapa do pedido: pronto, saída com o entregador escolhido,
    /// entregue e recebimento.
    /// </summary>
    async Task Advance(FenviBex.Models.DeliveryOrder o)
    {
        // Orders that are not API marketplace orders go from preparing to ready locally, without
        // asking for a courier.
        if (!o.IsApiMarketplace && o.Status == "preparing")
        {
            o.Status = "ready";
            await Persist(o);
            return;
        }
        // Marketplace orders that are preparing, and every ready order, open the courier picker
        // with a cleared choice; the status does not change until ConfirmCourier.
        if (o.Status is "preparing" or "ready")
        {
            SelectedId = 0;
            OtherCourier = "";
            PickerOpen = false;
            CourierFor = o;
            return;
        }
        // A delivered order is not changed here; settling is left to the parent.
        if (o.Status == "delivered")
        {
            await OnSettle.InvokeAsync(o);
            return;
        }
        // Every other status reaching this point, such as out, becomes delivered. DeliveredAt is
        // not set here, unlike in MarkDelivered and AdvanceZe.
        o.Status = "delivered";
        await Persist(o);
        await OnDelivered.InvokeAsync(o);
    }

    /// <summary>Antecipa no PDV a próxima etapa de um pedido do Zé Delivery.</summary>
    async Task AdvanceZe(FenviBex.Models.DeliveryOrder o)
    {
        // Only preparing and out advance; any other status returns without saving.
        if (o.Status == "preparing") o.Status = "out";
        else if (o.Status == "out")
        {
            o.Status = "delivered";
            // Keeps an earlier delivery time if one was already recorded.
            o.DeliveredAt ??= DateTimeOffset.Now;
        }
        else return;
        await Persist(o);
    }

    /// <summary>
    /// Moves one step back: paid to delivered, delivered to out, out to ready, and every other
    /// status, such as new or ready, to preparing.
    /// </summary>
    async Task MoveBack(FenviBex.Models.DeliveryOrder o)
    {
        o.Status = o.Status switch
        {
            "paid" => "delivered",
            "delivered" => "out",
            "out" => "ready",
            _ => "preparing"
        };
        await Persist(o);
    }

    /// <summary>
    /// Null when SelectedId is 0 or the picked user is no longer in CourierList.
    /// </summary>
    PdvUser? Selected => CourierList.FirstOrDefault(u => u.Id == SelectedId);

    /// <summary>
    /// Case-insensitive substring match on any profile name, so a profile such as "Entregador"
    /// counts.
    /// </summary>
    static bool IsCourier(PdvUser u) =>
        u.Profiles.Any(p => p.Contains("entreg", StringComparison.OrdinalIgnoreCase)
                            || p.Contains("motoboy", StringComparison.OrdinalIgnoreCase)
                            || p.Contains("delivery", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True when no active user has a courier profile; CourierList then falls back to every active
    /// user.
    /// </summary>
    bool ShowingAllUsers => !Couriers.Any(u => u.Active && IsCourier(u));

    /// <summary>
    /// Rebuilt on every access from the current Couriers parameter.
    /// </summary>
    IReadOnlyList<PdvUser> CourierList => ShowingAllUsers
        ? Couriers.Where(u => u.Active).ToList()
        : Couriers.Where(u => u.Active && IsCourier(u)).ToList();

    void Choose(PdvUser u)
    {
        SelectedId = u.Id;
        PickerOpen = false;
    }

    /// <summary>
    /// Applies the courier choice to CourierFor, then dispatches through the marketplace service or
    /// moves the order to out locally.
    /// </summary>
    async Task ConfirmCourier()
    {
        var o = CourierFor;
        if (o == null) return;
        var user = Selected;
        var name = user?.Name ?? OtherCourier.Trim();
        // Does nothing when there is neither a picked user nor a non-blank typed name, and the
        // dialog stays open.
        if (string.IsNullOrWhiteSpace(name)) return;

        // The dialog closes and the courier is written to the order before the call. After a
        // failed dispatch, IfoodAction reloads, so the list then holds the stored copy again.
        CourierFor = null;
        o.CourierId = user?.Id;
        o.CourierName = name;
        SelectedId = 0;
        OtherCourier = "";
        PickerOpen = false;

        // API marketplace orders go through the Ifood dispatch when IsIfood is set and the
        // NinetyNine dispatch otherwise; the service is left to change the status.
        if (o.IsApiMarketplace)
        {
            var dispatch = o.IsIfood
                ? new Func<DeliveryOrder, Task>(Ifood.DispatchAsync)
                : NinetyNine.DispatchAsync;
            // A failed dispatch stops here, so OnDispatched is not raised.
            if (!await IfoodAction(o, dispatch)) return;
        }
        else
        {
            // Manual and other orders go to out locally and are saved.
            o.Status = "out";
            await Persist(o);
        }
        await OnDispatched.InvokeAsync(o);
    }

    /// <summary>
    /// Confirms a new app order and tells the parent only when the call succeeds.
    /// </summary>
    async Task DeliveryAppConfirm(DeliveryOrder o)
    {
        if (await IfoodAction(o, DeliveryApp.ConfirmAsync))
            await OnIfoodConfirmed.InvokeAsync(o);
    }

    /// <summary>
    /// Clicking the open chip again closes its menu; clicking another chip switches to that one.
    /// </summary>
    void ToggleIntegrationMenu(string name) =>
        IntegrationMenu = IntegrationMenu == name ? "" : name;

    void CloseIntegrationMenu() => IntegrationMenu = "";

    /// <summary>
    /// Runs a DeliveryApp menu action. Failures go to IfoodError instead of the board Error, and no
    /// Reload follows.
    /// </summary>
    async Task DeliveryAppAct(Func<Task> action)
    {
        IfoodError = "";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            IfoodError = "Não foi possível atualizar o app: " + ex.Message;
        }
    }

    /// <summary>
    /// True only when at least one of Ifood or NinetyNine is enabled and every enabled one
    /// auto-confirms. For example, Ifood enabled with auto-confirm and NinetyNine disabled gives
    /// true; both disabled gives false.
    /// </summary>
    bool AllAutoConfirm =>
        (Ifood.Enabled || NinetyNine.Enabled)
        && (!Ifood.Enabled || IfoodAutoConfirm)
        && (!NinetyNine.Enabled || NinetyNineAutoConfirm);

    /// <summary>
    /// Chooses the column set. With neither marketplace enabled and no new orders it uses the plain
    /// flow; any new order, or a marketplace without auto-confirm, keeps the full marketplace flow;
    /// otherwise the new column is dropped.
    /// </summary>
    string[] Columns
    {
        get
        {
            var hasNew = Orders.Any(o => o.Status == "new");
            if (!Ifood.Enabled && !NinetyNine.Enabled && !hasNew)
                return DeliveryStatus.Flow;
            if (!AllAutoConfirm || hasNew)
                return DeliveryStatus.IfoodFlow;
            return DeliveryStatus.IfoodFlow.Where(s => s != "new").ToArray();
        }
    }

    /// <summary>
    /// Open only when connected, the last poll had no error, and the reported status says open.
    /// </summary>
    bool IfoodStoreOpen =>
        Ifood.Connected && Ifood.LastError.Length == 0 && Ifood.StoreStatus is { Open: true };

    /// <summary>
    /// The first matching case wins: not connected, no communication, failed toggle, busy, still
    /// querying, then open or closed.
    /// </summary>
    string IfoodStoreLabel
    {
        get
        {
            if (!Ifood.Connected) return "Não conectada";
            if (Ifood.LastError.Length > 0) return "Sem comunicação";
            if (IfoodStoreError.Length > 0) return "Falha ao alterar";
            if (Ifood.StoreBusy) return "Aguarde...";
            if (Ifood.StoreStatus == null) return "Consultando...";
            return Ifood.StoreStatus.Open ? "Aberta" : "Fechada";
        }
    }

    string IfoodStatusTitle
    {
        get
        {
            var status = Ifood.StoreStatus;
            var lines = new[]
            {
                Ifood.MerchantName,
                Ifood.LastError.Length > 0 ? Ifood.LastError : IfoodStoreError,
                status is { Open: false, Message.Length: > 0 } ? "iFood: " + status.Message : "",
                Ifood.LastPollAt is { } polled
                    ? "Última consulta ao iFood às " + polled.ToString("HH:mm:ss")
                    : "Aguardando a primeira consulta ao iFood"
            };
            // Empty lines are dropped and the rest joined with line breaks for the chip tooltip.
            return string.Join("\n", lines.Where(x => x.Length > 0));
        }
    }

    /// <summary>
    /// Asks Ifood to open or close the store; only a boolean true from the checkbox counts as open.
    /// </summary>
    async Task ToggleIfoodStore(ChangeEventArgs e)
    {
        IfoodStoreError = "";
        try
        {
            await Ifood.SetStoreOpenAsync(e.Value is true);
        }
        catch (Exception ex)
        {
            // Ifood API errors are turned into readable text by IfoodService.ErrorText; other
            // errors show their raw message.
            IfoodStoreError = ex is IfoodApiException ? IfoodService.ErrorText(ex) : ex.Message;
        }
        // Bumping the key rebuilds the checkbox whether or not the call failed, so it shows
        // IfoodStoreOpen rather than the user's click.
        IfoodSwitchKey++;
    }

    /// <summary>
    /// Runs one service call on an order under IfoodBusy and returns whether it succeeded. On
    /// failure it prefixes Error with the platform name and reloads the list, so changes made in
    /// place are replaced by the stored state.
    /// </summary>
    async Task<bool> IfoodAction(DeliveryOrder o, Func<DeliveryOrder, Task> action)
    {
        // A second call while one is running returns false at once without touching Error.
        if (IfoodBusy) return false;
        IfoodBusy = true;
        Error = "";
        try
        {
            await action(o);
            return true;
        }
        catch (Exception ex)
        {
            Error = o.PlatformName + ": " + ex.Message;
            await Reload();
            return false;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Confirms a new Ifood order and raises OnIfoodConfirmed only when the call succeeds.
    /// </summary>
    async Task IfoodConfirm(DeliveryOrder o)
    {
        if (await IfoodAction(o, Ifood.ConfirmAsync))
            await OnIfoodConfirmed.InvokeAsync(o);
    }

    /// <summary>
    /// Same as IfoodConfirm, but through the NinetyNine service.
    /// </summary>
    async Task NinetyNineConfirm(DeliveryOrder o)
    {
        if (await IfoodAction(o, NinetyNine.ConfirmAsync))
            await OnIfoodConfirmed.InvokeAsync(o);
    }

    /// <summary>
    /// Opens the delivery-code dialog with an empty code and no error. It returns a completed task
    /// so it fits the async button signature.
    /// </summary>
    Task OpenDeliverCode(DeliveryOrder o)
    {
        DeliverFor = o;
        DeliverCode = "";
        DeliverError = "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the typed code to NinetyNine. On success it closes the dialog and raises OnDelivered
    /// after IfoodBusy is cleared; on failure the dialog stays open with the message.
    /// </summary>
    async Task ConfirmDeliverCode()
    {
        var o = DeliverFor;
        if (o == null || IfoodBusy) return;
        IfoodBusy = true;
        DeliverError = "";
        var done = false;
        try
        {
            await NinetyNine.DeliveredAsync(o, DeliverCode);
            done = true;
            DeliverFor = null;
        }
        catch (Exception ex)
        {
            DeliverError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
        if (done) await OnDelivered.InvokeAsync(o);
    }

    /// <summary>
    /// Marks the order delivered locally, keeps any earlier DeliveredAt, saves it, then notifies
    /// the parent.
    /// </summary>
    async Task MarkDelivered(DeliveryOrder o)
    {
        o.Status = "delivered";
        o.DeliveredAt ??= DateTimeOffset.Now;
        await Persist(o);
        await OnDelivered.InvokeAsync(o);
    }

    /// <summary>
    /// Opens the cancel dialog at once in its loading state, then fills the reasons. NinetyNine
    /// uses a copy of a fixed list; Ifood fetches reasons for the order.
    /// </summary>
    async Task OpenIfoodCancel(DeliveryOrder o)
    {
        CancelFor = o;
        CancelReasons = null;
        CancelCode = "";
        IfoodError = "";
        if (o.IsNinetyNine)
        {
            CancelReasons = NinetyNineApiClient.CancellationReasons.ToList();
            return;
        }
        try
        {
            CancelReasons = await Ifood.CancellationReasonsAsync(o);
        }
        catch (Exception ex)
        {
            // An empty list after a failure makes the dialog say no reasons are available, next to
            // the error.
            CancelReasons = new List<IfoodCancellationReason>();
            IfoodError = ex.Message;
        }
    }

    /// <summary>
    /// Sends the cancellation request with the picked reason through the order's service. On
    /// success it closes the dialog; on failure it stays open with the message.
    /// </summary>
    async Task ConfirmIfoodCancel()
    {
        var o = CancelFor;
        // Null when the code no longer matches a loaded reason, and then nothing is sent.
        var reason = CancelReasons?.FirstOrDefault(r => r.Code == CancelCode);
        if (o == null || reason == null) return;
        IfoodBusy = true;
        IfoodError = "";
        try
        {
            if (o.IsNinetyNine) await NinetyNine.RequestCancellationAsync(o, reason);
            else await Ifood.RequestCancellationAsync(o, reason);
            CancelFor = null;
        }
        catch (Exception ex)
        {
            IfoodError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Opens the link dialog from its first step, clearing any earlier code, merchants,
    /// authorization text and error.
    /// </summary>
    void OpenIfoodLink()
    {
        IfoodLinkOpen = true;
        IfoodError = "";
        LinkCode = null;
        LinkMerchants = null;
        AuthorizationCode = "";
    }

    /// <summary>
    /// Asks Ifood for a new user code; the dialog then moves to the code-and-authorization step.
    /// </summary>
    async Task StartIfoodLink()
    {
        IfoodBusy = true;
        IfoodError = "";
        AuthorizationCode = "";
        try
        {
            LinkCode = await Ifood.StartLinkAsync();
        }
        catch (Exception ex)
        {
            IfoodError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Finishes the link with the typed authorization code. More than one merchant opens the
    /// merchant choice; zero or one closes the dialog.
    /// </summary>
    async Task CompleteIfoodLink()
    {
        IfoodBusy = true;
        IfoodError = "";
        try
        {
            var merchants = await Ifood.CompleteLinkAsync(AuthorizationCode);
            LinkCode = null;
            if (merchants.Count > 1) LinkMerchants = merchants;
            else IfoodLinkOpen = false;
        }
        catch (Exception ex)
        {
            IfoodError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Saves the picked merchant and closes the dialog; on failure it stays open with the message.
    /// </summary>
    async Task ChooseMerchant(IfoodMerchant merchant)
    {
        IfoodBusy = true;
        IfoodError = "";
        try
        {
            await Ifood.SelectMerchantAsync(merchant);
            LinkMerchants = null;
            IfoodLinkOpen = false;
        }
        catch (Exception ex)
        {
            IfoodError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Disconnects the store and closes the dialog; on failure the message shows in the dialog.
    /// </summary>
    async Task DisconnectIfood()
    {
        IfoodBusy = true;
        try
        {
            await Ifood.DisconnectAsync();
            IfoodLinkOpen = false;
        }
        catch (Exception ex)
        {
            IfoodError = ex.Message;
        }
        finally
        {
            IfoodBusy = false;
        }
    }

    /// <summary>
    /// Opens the partner portal in the system browser, preferring the complete verification URL,
    /// falling back to the plain one, and doing nothing when both are blank.
    /// </summary>
    async Task OpenPortal()
    {
        var complete = LinkCode?.VerificationUrlComplete;
        var url = !string.IsNullOrEmpty(complete) ? complete : LinkCode?.VerificationUrl;
        if (string.IsNullOrWhiteSpace(url)) return;
        try
        {
            // A malformed URL makes the Uri constructor throw, and that lands in the same catch as
            // a launch failure.
            await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(new Uri(url));
        }
        catch (Exception ex)
        {
            IfoodError = "Não foi possível abrir o navegador: " + ex.Message;
        }
    }

    /// <summary>
    /// Service Changed events may fire off the renderer thread, so the re-render is queued through
    /// InvokeAsync and not awaited.
    /// </summary>
    void OnIfoodChanged() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// Saves one order. On failure it shows the error and reloads, so a status changed in place is
    /// replaced by the stored value.
    /// </summary>
    async Task Persist(DeliveryOrder o)
    {
        try
        {
            await Store.SaveAsync(o);
            Error = "";
        }
        catch (Exception ex)
        {
            Error = "Não foi possível salvar: " + ex.Message;
            await Reload();
        }
    }

    /// <summary>
    /// Label of the manual advance button for each status; delivered and any other unlisted status
    /// read as settle.
    /// </summary>
    static string AdvanceLabel(string status) => status switch
    {
        "preparing" => "Pronto ›",
        "ready" => "Saiu para entrega ›",
        "out" => "Entregue ›",
        _ => "Receber ›"
    };

    /// <summary>
    /// Human-readable age for tooltips and the detail line: under a minute gives "agora", 12.7
    /// minutes gives "12 min", and 75 minutes gives "1h15".
    /// </summary>
    static string Elapsed(DeliveryOrder o)
    {
        var elapsed = DateTimeOffset.Now - o.CreatedAt;
        if (elapsed.TotalMinutes < 1) return "agora";
        return elapsed.TotalHours >= 1
            ? $"{(int)elapsed.TotalHours}h{elapsed.Minutes:00}"
            : $"{(int)elapsed.TotalMinutes} min";
    }

    /// <summary>
    /// Currency in pt-BR, so 1234.5 prints as R$ 1.234,50.
    /// </summary>
    static string Money(decimal v) =>
        v.ToString("C", CultureInfo.GetCultureInfo("pt-BR"));

    /// <summary>
    /// Store changes reload the whole list and then re-render, both on the renderer's dispatcher.
    /// </summary>
    void OnStoreChanged() => _ = InvokeAsync(async () =>
    {
        await Reload();
        StateHasChanged();
    });

    /// <summary>
    /// Settling needs at least one priced item, and every item linked. Every item must also be
    /// priced unless the order is an API marketplace order; for example, a marketplace order with
    /// linked items priced 10 and 0 is ready, but the same manual order is not.
    /// </summary>
    static bool ReadyToSettle(DeliveryOrder o) =>
        o.Items.Any(i => i.UnitPrice > 0)
        && o.Items.All(i => i.IsLinked && (i.UnitPrice > 0 || o.IsApiMarketplace));

    /// <summary>
    /// Gives the first blocking reason in the same order ReadyToSettle checks: unlinked items, then
    /// unpriced items on non-marketplace orders, and otherwise no priced item at all.
    /// </summary>
    static string SettleBlockReason(DeliveryOrder o)
    {
        if (o.Items.Any(i => !i.IsLinked)) return "Vincule todos os produtos antes de receber";
        if (o.Items.Any(i => i.UnitPrice <= 0) && !o.IsApiMarketplace) return "Há item sem preço no pedido";
        return "Pedido sem item com preço";
    }

    /// <summary>
    /// Groups a nine-character number in threes, so "123456789" shows as "123 456 789"; any other
    /// length is shown unchanged.
    /// </summary>
    static string FormatZeNumber(string number) =>
        number.Length != 9 ? number : $"{number[..3]} {number[3..6]} {number[6..]}";

    /// <summary>
    /// Detaches every handler added in OnInitializedAsync and stops the timer, so no callback
    /// reaches the component after it is removed.
    /// </summary>
    public void Dispose()
    {
        Store.Changed -= OnStoreChanged;
        Ifood.Changed -= OnIfoodChanged;
        NinetyNine.Changed -= OnIfoodChanged;
        DeliveryApp.Changed -= OnIfoodChanged;
        timer?.Dispose();
    }
}
