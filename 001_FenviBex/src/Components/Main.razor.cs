/*
 * Runs the main point-of-sale screen: PIN login with a growing lockout after wrong PINs,
 * permission checks with supervisor authorization, cancel logs, the app tabs and the AutoFood
 * weighing panel. Login must succeed before any permission flow runs, because every request is
 * dropped while no operator is set. An authorization waits in one slot made of the permission,
 * content and action, and is recorded in the store before the action runs. The AutoFood panel
 * reloads its list every three seconds through a background loop that is cancelled when the panel
 * closes. Work from background tasks is sent back to the renderer through InvokeAsync.
 */
namespace FenviBex.Components;

using FenviBex.Data;
using FenviBex.Models;
using FenviBex.Licensing;
using FenviBex.Quotations;
using FenviBex.Sync;
using FenviBex.Tables;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Evvinor.Business.DFe.Security;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFCe;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;

public partial class Main : ComponentBase, IWaiterBackend, IDisposable
{
    private bool LoginUserPickerOpen;

    private bool PermissionModalOpen;

    /// <summary>
    /// Action waiting for an authorizer to approve the pending permission; a newer request replaces
    /// it, so only one request is pending at a time.
    /// </summary>
    private Func<PdvUser, Task>? RequestedPermissionAction;

    private bool AutoFoodOpen;

    private bool AutoFoodBusy;

    private bool AutoFoodPulling;

    /// <summary>
    /// Stops the AutoFood refresh loop; replaced on each start and cleared on close, so at most one
    /// loop holds it.
    /// </summary>
    private CancellationTokenSource? AutoFoodRefreshCancellation;

    private AutoFoodTicket? AutoFoodImageTicket;

    private bool AutoFoodImageBusy;

    private string? AutoFoodImageUrl;

    private bool CartItemSearchOpen;

    private int CartItemSearchIndex;

    private ElementReference CartItemSearchRef;

    private bool CartItemSearchFocusPending;

    /// <summary>
    /// Upper limit on digits entered for the cash-change value.
    /// </summary>
    private const int CashChangeMaxDigits = 9;

    private bool CashChangeOpen;

    private int? CashChangeMethodId;

    private LastSaleChangeInfo? LastSaleChange;

    private LastSaleChangeInfo? PendingLastSaleChange;

    private bool CashOperationsOpen;

    private bool CashOperationBusy;

    private CashSession? CurrentCashSession;

    private CashSession? TerminalCashSession;

    /// <summary>
    /// Authorizer of the cash review under way; it is reset with the other review totals by
    /// ClearCashReview.
    /// </summary>
    private long CashReviewAuthorizerId;

    private decimal CashReviewSales;

    private decimal CashReviewWithdrawals;

    private decimal CashReviewSupplies;

    private decimal CashReviewOpeningFloat;

    private decimal CashCreditSalesTotal;

    private decimal CashReceivablesTotal;

    private const int CashAutoCloseHour = 5;

    private Timer? CashAutoCloseTimer;

    private bool _cashAutoClosing;

    private bool CashReceiptOpen;

    private bool CashReceiptFromOperation;

    private PdvUser? CurrentUser;

    private bool _catalogRefreshing;

    private bool _forceFullSync;

    private long SelectedLoginUserId;

    private bool LoginError;

    private bool LoginBusy;

    /// <summary>
    /// Wrong PINs in a row; it drives the lockout in ConfirmLoginAsync and is reset only by a
    /// successful login.
    /// </summary>
    private int LoginFailures;

    /// <summary>
    /// Starts at MinValue so the first login attempt is never blocked.
    /// </summary>
    private DateTimeOffset LoginBlockedUntil = DateTimeOffset.MinValue;

    private Product? PendingComboProduct;

    private int PendingComboRemaining;

    private int? CreditSaleMethodId;

    private PendingCreditReceipt? CreditSaleAwaitingCustomer;

    private static readonly TimeSpan CreditSyncFooterAfter = TimeSpan.FromSeconds(3);

    private PendingCreditReceipt? CreditSaleDueDateFor;

    private PendingCreditReceipt? CreditSaleAwaitingDueDate;

    private bool CreditDueDateOpen;

    private decimal CreditDueDateAmount;

    private bool ReceivablesOpen;

    private bool ReceivablesBusy;

    private bool ReceivablesMessageIsError;

    private bool ReceivablesCompletedSynced;

    private CustomerData? ReceivablesCustomer;

    private DateTimeOffset? ReceivablesRefreshedAt;

    private ReceivablePaymentRecord? ReceivablesCompleted;

    private decimal ReceivablesCompletedBalance;

    private DeliveryOrder? DeliveryDraft;

    private bool DeliveryCloseOpen;

    private bool DeliveryCustomerMode;

    private ElementReference CustomerSearchRef;

    private bool CepBusy;

    /// <summary>
    /// Shared by all instances; the 8 second timeout caps how long a CEP lookup can hold the
    /// screen.
    /// </summary>
    private static readonly HttpClient CepHttp = new() { Timeout = TimeSpan.FromSeconds(8) };

    private DeliveryOrder? DeliverySettling;

    private bool DeliverySettleAskOpen;

    private DeliveryOrder? ZeLinkOrder;

    private DeliveryOrderItem? ZeLinkItem;

    private ElementReference ZeLinkSearchRef;

    private bool DeliveryAppSubscribed;

    private bool DeliverySoundLoopStarted;

    private DateTimeOffset LastDeliverySoundAt = DateTimeOffset.MinValue;

    /// <summary>
    /// Handle that lets JavaScript call back into this component; it holds the component alive
    /// until it is disposed.
    /// </summary>
    private DotNetObjectReference<Main>? EscapeReference;

    private bool ExchangeOpen;

    private bool ExchangeBusy;

    private bool ExchangeMessageIsError;

    private ExchangeLookupResult? ExchangeLookup;

    private ExchangeRecord? ExchangePending;

    private ExchangeRecord? ExchangeCompleted;

    private int? ExchangeCreditMethodId;

    private SaleSnapshot? PendingExchangeCouponSale;

    private ExchangeSearchRequest? ExchangeSearch;

    private ManualCreditRecord? ManualCreditPending;

    private ManualCreditRecord? ManualCreditCompleted;

    private decimal? ExchangeCompletedBalance;

    private bool ExitConfirmOpen;

    private ElementReference ExitCancelRef;

    private bool IfoodSubscribed;

    private int IfoodPendingCount;

    private bool IfoodCatalogOpen;

    private List<IfoodRemoteItem>? IfoodRemoteItems;

    private bool IfoodRemoteLoading;

    private IfoodRemoteItem? IfoodLinkItem;

    private ElementReference IfoodLinkSearchRef;

    private FocusTarget PendingFocus = FocusTarget.None;

    private ElementReference PaymentRef;

    private ElementReference DiscountRef;

    private ElementReference QtyRef;

    private bool QtyFreshInput;

    private bool DiscountFreshInput;

    private bool _searchDomDirty;

    private bool _scanSubmitting;

    private bool _scanCleared;

    private bool _skipNextRender;

    /// <summary>
    /// Holds the discount mode; the sale discount starts in "pct" mode.
    /// </summary>
    private string SaleDiscountMode = "pct";

    private decimal SaleDiscountValue;

    private CustomerData? SaleCustomer;

    private bool SaleRequestNfe;

    private bool CustomerRequestNfe;

    private bool CustomerExtraExpanded;

    private bool CustomerLookupBusy;

    private bool PaymentOpen;

    private bool CashView;

    private bool QtyOpen;

    private Product? PendingWeightProduct;

    private bool CheckoutScaleReading;

    private bool CheckoutScaleOpen;

    private decimal? CheckoutScaleWeight;

    private CancellationTokenSource? CheckoutScaleCancellation;

    private bool ConsultOpen;

    private bool UnknownProductOpen;

    private bool DiscountOpen;

    private bool CustomerOpen;

    private bool FiscalSalesOpen;

    private const string LicensePixBaseUrl = "https://pix.example/pix/?cnpj=";

    private PdvLicenseState LicenseState = PdvLicenseState.Unknown();

    private CancellationTokenSource? LicensePollCancellation;

    private bool LicensePaymentOpen;

    private bool LicenseChecking;

    private bool LicenseWarningDismissed;

    private bool FiscalCorrectionOpen;

    private FiscalCorrectionDraft FiscalCorrection = new();

    private FiscalDocument? FiscalCorrectionDocument;

    private SaleSnapshot? FiscalCorrectionSale;

    private int NextNfceNumber;

    private int NextNfeNumber;

    private bool FiscalTransmitBusy;

    private bool FiscalPendingBatchBusy;

    private bool FiscalBatchTransmitting;

    private bool FiscalReceiptOpen;

    private bool FiscalPrintBusy;

    private bool PrintQuestionOpen;

    private bool PrintQuestionBusy;

    private bool PrintQuestionIsFormatChoice;

    private Func<Task>? PrintQuestionAction;

    private Func<Task>? PrintQuestionOnComplete;

    private Func<Task>? PrintQuestionNegativeAction;

    private bool NfeCompletionOpen;

    private bool NfeCompletionBusy;

    private int ContingencyPendingCount;

    private bool SuspendOpen;

    private bool KeyboardOpen;

    private KeyboardTarget KeyboardTargetField = KeyboardTarget.None;

    private bool AuthOpen;

    private AuthActionType AuthAction = AuthActionType.None;

    private CartItem? AuthItem;

    private SaleSnapshot? PrintingSnapshot;

    private ElementReference SearchRef;

    private ElementReference ConsultRef;

    private ElementReference LoginPinRef;

    /// <summary>
    /// Number of rows loaded per page in listed results.
    /// </summary>
    private const int PageSize = 30;

    private System.Threading.Timer? ClockTimer;

    private System.Threading.Timer? MarketImageTimer;

    private int MarketImageIndex;

    private CancellationTokenSource? ProductPreviewHold;

    private bool ProductPreviewOpen;

    private bool ProductPreviewSuppressClick;

    private Product? ProductPreviewProduct;

    private bool ComplementDialogOpen;

    private Product? PendingComplementProduct;

    private ComposedCartProduct? PendingCartComposition;

    private Product? PendingPriceProduct;

    private decimal? PendingPriceQuantity;

    private Product? ConsultPriceProduct;

    private bool ConsultQuantityPending;

    private SyncTriggerCoordinator? SyncCoordinator;

    private PdvRealtimeClient? RealtimeClient;

    private PdvStore? Store;

    private bool SaleNoteOpen;

    private const int SaleNoteMaxLength = 1000;

    private bool SettingsOpen;

    private bool SettingsBusy;

    private bool SaleSaving;

    private int PendingCount;

    private DateTimeOffset? LastSync;

    /// <summary>
    /// Upper limit on fiscal documents sent in one batch.
    /// </summary>
    private const int FiscalBatchLimit = 20;

    private bool LastSaleTransmitLocked;

    private bool FiscalLastTransmitAuthorized;

    private const int FiscalAutoMaxAttempts = 3;

    /// <summary>
    /// 300000 ms is 5 minutes between automatic fiscal runs.
    /// </summary>
    private const int FiscalAutoIntervalMs = 300000;

    private bool FiscalAutoProcessing;

    private bool FiscalSaleEmissionWaiting;

    private bool FiscalAutoStarted;

    private SyncProgress? CurrentSyncProgress;

    private DateTimeOffset SyncProgressStartedAt;

    private DateTimeOffset SyncStageStartedAt;

    /// <summary>
    /// Static client shared by every instance of the component.
    /// </summary>
    private static readonly HttpClient NinetyNineHttp = new();

    private bool NinetyNineSubscribed;

    private bool NinetyNineSettingsError;

    private bool NinetyNineMenuOpen;

    private const string PaymentOrderPreferenceKey = "payment-method-order";

    private int? PaymentDragId;

    private bool PaymentOtherView;

    private PaymentOption? SelectedOtherMethod;

    private decimal? PaymentCreditBalance;

    private bool PriceChoiceOpen;

    private Product? PriceChoiceProduct;

    private decimal? PriceChoiceQuantity;

    private int PriceChoiceIndex;

    private ElementReference PriceChoiceRef;

    private long _priceChoiceKeySequence;

    /// <summary>
    /// 120 ms window for price-choice key events that arrive close together; the key sequence
    /// counter is kept next to it.
    /// </summary>
    private static readonly TimeSpan PriceChoiceBurst = TimeSpan.FromMilliseconds(120);

    private bool QuickCustomerOpen;

    private bool QuickCustomerMessageIsError;

    private bool QuickCustomerBusy;

    private CustomerData? QuickCustomerFound;

    private CustomerData? QuickCustomerLookup;

    private bool QuickCustomerLookupBusy;

    private CancellationTokenSource? QuickPaymentHoldCancellation;

    private int QuickPaymentHoldPosition;

    private bool QuickPaymentHoldCompleted;

    private bool QuickPaymentConfigurationOpen;

    private int QuickPaymentConfigurationPosition;

    private bool OperationsMenuOpen;

    private bool SaleActionsOpen;

    private int QuickPaymentConfirmPosition;

    private ElementReference QuickPaymentConfirmRef;

    private Quotation? CurrentQuotation;

    private Quotation? EditingQuotation;

    private bool QuotationEditorOpen;

    private QuotationFilter? QuotationFilterState;

    private bool QuotationCustomerMode;

    private CustomerData? QuotationCustomerResult;

    private int QuotationCustomerVersion;

    private ScaleLabelDivergence? CheckoutScaleDivergence;

    private decimal? CheckoutScaleLabelKg;

    private bool ShelfLabelPrinting;

    /// <summary>
    /// The tablet intervals are 3 seconds between polls, 30 seconds between alert sounds and 5
    /// minutes before the catalog is rebuilt.
    /// </summary>
    private static readonly TimeSpan TabletPollInterval = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan TabletSoundInterval = TimeSpan.FromSeconds(30);

    private static readonly TimeSpan TabletCatalogLifetime = TimeSpan.FromMinutes(5);

    private TableAppServer? TabletServer;

    private bool TabletServerStarting;

    private bool TabletLoopStarted;

    private bool TabletBackupPending;

    private TableAppOrder? TabletOrderDetail;

    private DateTimeOffset LastTabletSoundAt;

    private DateTimeOffset TabletCatalogBuiltAt;

    private bool TabletPulling;

    private TableAppOrder? TabletPullBlocked;

    private bool TabletAlertsCollapsed;

    private SaleContextKind TableSaleContext;

    private bool TableMapOpen;

    private bool TableTransferOpen;

    private bool TableCancelOpen;

    private bool TableBusy;

    private TableMapOperationContext? TableMapOperations;

    private TableAttendance? MapOperationAttendance;

    private CancellationTokenSource? TableMapRefreshCancellation;

    private TableAttendance? SelectedTableAttendance;

    private TableClosingReservation? CurrentTableClosing;

    private static readonly HttpClient UpdateHttp = new();

    /// <summary>
    /// Permission key for removing an item from the cart.
    /// </summary>
    private const string ItemCancelPermission = "pdv.cancelar_item";

    private bool? WaiterFiscalPrint;

    private bool WaiterClosing;

    private bool WhatsAppSaleBusy;

    private bool IsAuthenticated => CurrentUser != null;

    /// <summary>
    /// Comparing with true gives false when no operator is logged in, so every permission check
    /// fails before login.
    /// </summary>
    private bool Can(string permission) => CurrentUser?.Can(permission) == true;

    /// <summary>
    /// Null when the selected id is not in the user list, for example while it is still 0 before a
    /// user is picked.
    /// </summary>
    private PdvUser? SelectedLoginUser =>
        PdvUsers.FirstOrDefault(x => x.Id == SelectedLoginUserId);

    private void LoginPinInput(ChangeEventArgs args)
    {
        // Keeps only digits and cuts to six, so pasting "12a3-4567" leaves "123456".
        LoginPin = new string((args.Value?.ToString() ?? "").Where(char.IsDigit).Take(6).ToArray());
        LoginError = false;
    }

    private void LoginDigit(string digit)
    {
        // Typed digits are ignored once the PIN has six, which matches the pasted input limit.
        if (LoginPin.Length < 6)
            LoginPin += digit;
        LoginError = false;
    }

    private void LoginBackspace() => LoginPin = Backspace(LoginPin);

    private void LoginClear()
    {
        LoginPin = "";
        LoginError = false;
        LoginMessage = "Selecione o usuário e informe o PIN.";
    }

    private void ToggleLoginUserPicker() => LoginUserPickerOpen = !LoginUserPickerOpen;

    private void SelectLoginUser(long userId)
    {
        SelectedLoginUserId = userId;
        LoginUserPickerOpen = false;
        LoginError = false;
        LoginMessage = "Informe o PIN de 4 ou 6 dígitos.";
    }

    private async Task LoginKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Enter")
            await ConfirmLoginAsync();
        else if (args.Key == "Escape" && !ExitConfirmOpen)
            await AskExitAsync();
    }

    private async Task ConfirmLoginAsync()
    {
        // Stops a second Enter from starting another BCrypt check while one is running.
        if (LoginBusy)
            return;
        // Lockout set by earlier wrong PINs; the attempt is refused without checking the PIN or
        // adding to the failure count.
        if (DateTimeOffset.UtcNow < LoginBlockedUntil)
        {
            LoginError = true;
            LoginMessage = "Aguarde alguns segundos antes de tentar novamente.";
            return;
        }
        var user = SelectedLoginUser;
        // Only 4 or 6 digit PINs are accepted, so a 5 digit entry is refused before any hash
        // check.
        if (user is null || LoginPin.Length is not (4 or 6))
        {
            LoginError = true;
            LoginMessage = "Selecione o usuário e informe um PIN de 4 ou 6 dígitos.";
            return;
        }
        LoginBusy = true;
        bool valid;
        try
        {
            // BCrypt reads the salt from the stored hash; a hash it cannot read throws
            // SaltParseException, which is counted as a wrong PIN below.
            valid = BCrypt.Net.BCrypt.Verify(LoginPin, user.PinHash);
        }
        catch (BCrypt.Net.SaltParseException)
        {
            valid = false;
        }
        if (!valid)
        {
            LoginFailures++;
            // Lockout grows with failures and is capped: failures 1 and 2 wait 1 s, 3 waits 2 s, 4
            // waits 3 s, and 6 or more wait 5 s.
            var waitSeconds = Math.Min(5, Math.Max(1, LoginFailures - 1));
            LoginBlockedUntil = DateTimeOffset.UtcNow.AddSeconds(waitSeconds);
            LoginPin = "";
            LoginError = true;
            LoginMessage = "PIN incorreto. Confira os números e tente novamente.";
            LoginBusy = false;
            return;
        }
        // A correct PIN without the sell permission is refused, but it does not add to the failure
        // count or the lockout.
        if (!user.Can("pdv.vender"))
        {
            LoginPin = "";
            LoginError = true;
            LoginMessage = "Este usuário não possui permissão para acessar o PDV.";
            LoginBusy = false;
            return;
        }
        // Closes a forgotten cash session before the new operator is set as current.
        await AutoCloseForgottenCashAsync();
        CurrentUser = user;
        LoginPin = "";
        LoginError = false;
        LoginFailures = 0;
        LoginMessage = "Acesso liberado.";
        LoginBusy = false;
        // Cash state is loaded for the new operator; with no open session the cash panel opens and
        // shows what is needed to open one.
        await RefreshCashOperationsAsync();
        if (CurrentCashSession is null)
        {
            await OpenCashOperationsAsync();
            CashOperationMessage = CashOpeningRequirementMessage();
        }
        await FocusSearch();
        WarnCashFromPreviousDayAsync();
    }

    private async Task LogoutOperatorAsync()
    {
        // A running scale read or a cart with items blocks the operator switch, because that sale
        // belongs to the current operator.
        if (CheckoutScaleReading)
        {
            await ShowToast("Aguarde a pesagem.", 1800);
            return;
        }
        if (Cart.Count > 0)
        {
            await ShowToast("Finalize ou cancele a venda antes de trocar o operador.", 1800);
            return;
        }
        // Invalidates a pending scale operation so a late reading cannot go to the next operator.
        CheckoutScaleOperation.Invalidate();
        CurrentUser = null;
        // All cash data of the leaving operator is cleared so it cannot show for the next one.
        CurrentCashSession = null;
        TerminalCashSession = null;
        CashSessions = [];
        CashOperations = [];
        CashExpectedTotals = [];
        ClearCashReview();
        LoginPin = "";
        LoginError = false;
        LoginMessage = "Selecione o usuário e informe o PIN.";
    }

    private async Task RequestPermissionAsync(string permission, string content, Func<Task> action)
    {
        // When the operator already has the permission the action runs at once with no dialog and
        // no grant record.
        if (CurrentUser?.Can(permission) == true)
        {
            await action();
            return;
        }
        if (CurrentUser is null)
            return;
        // Wraps the action so it ignores which user authorized it; RequestAuthorizedAsync is used
        // when the action needs the authorizer.
        OpenPermissionRequest(permission, content, _ => action());
    }

    private async Task RequestAuthorizedAsync(string permission, string content, Func<PdvUser, Task> action)
    {
        if (CurrentUser is null)
            return;
        // Here the operator counts as the authorizer when they hold the permission, so the action
        // always receives a user.
        if (CurrentUser.Can(permission))
        {
            await action(CurrentUser);
            return;
        }
        OpenPermissionRequest(permission, content, action);
    }

    private Task RequestSupervisorPermissionAsync(
        string permission,
        string content,
        Func<PdvUser, Task> action)
    {
        // Always asks for authorization, even when the operator holds the permission, so a second
        // user must confirm.
        if (CurrentUser is not null)
            OpenPermissionRequest(permission, content, action);
        return Task.CompletedTask;
    }

    private void OpenPermissionRequest(string permission, string content, Func<PdvUser, Task> action)
    {
        RequestedPermission = permission;
        RequestedContent = content;
        RequestedPermissionAction = action;
        PermissionModalOpen = true;
    }

    /// <summary>
    /// Runs when someone confirms the dialog; the authorizer's own permission is checked again, and
    /// a user without it is ignored and the dialog stays open.
    /// </summary>
    private async Task CompletePermissionAsync(PdvUser authorizer)
    {
        if (Store is null || CurrentUser is null || !authorizer.Can(RequestedPermission))
            return;
        // The action is read before the fields are cleared below, because clearing them would lose
        // it.
        var action = RequestedPermissionAction;
        try
        {
            // The grant is saved before the action runs, so a failed save leaves the dialog open
            // and the action not run.
            await Store.SavePermissionGrantAsync(new PermissionGrantRecord
            {
                Permission = RequestedPermission,
                Content = RequestedContent,
                OperatorId = CurrentUser.Id,
                OperatorName = CurrentUser.Name,
                AuthorizerId = authorizer.Id,
                AuthorizerName = authorizer.Name,
                Terminal = Settings.TerminalId
            });
            // Grants count as pending sync records, so the pending badge is updated from the
            // store.
            PendingCount = await Store.PendingCountAsync();
        }
        catch (Exception ex)
        {
            await ShowToast($"Não foi possível registrar a autorização: {ex.Message}", 1800);
            return;
        }
        PermissionModalOpen = false;
        RequestedPermissionAction = null;
        RequestedPermission = "";
        RequestedContent = "";
        // The dialog is closed before the action runs, so an action that opens another request can
        // use the emptied slot.
        if (action is not null)
            await action(authorizer);
        // The action may have opened a dialog of its own; focus returns to search only when
        // nothing is open.
        if (!AnyModalOpen())
            await FocusSearch();
    }

    /// <summary>
    /// Drops the pending request without running its action.
    /// </summary>
    private async Task CancelPermissionAsync()
    {
        PermissionModalOpen = false;
        RequestedPermissionAction = null;
        RequestedPermission = "";
        RequestedContent = "";
        await FocusSearch();
    }

    /// <summary>
    /// Writes a log of removed cart items; it does nothing without a store, without an operator or
    /// with an empty list.
    /// </summary>
    private void LogCanceledItems(string type, IReadOnlyList<CartItem> items, PdvUser? authorizer, decimal? total = null)
    {
        if (Store is null || CurrentUser is null || items.Count == 0)
            return;
        // The operator is the authorizer when none is given, so each log entry names who approved
        // it.
        var operatorUser = CurrentUser;
        var log = new PdvActionLog
        {
            Type = type,
            TerminalNumber = Settings.TerminalNumber,
            SaleNumber = SaleNumber,
            Origin = TableSaleContext == SaleContextKind.Table ? "mesa" : "balcao",
            OperatorId = operatorUser.Id,
            OperatorName = operatorUser.Name,
            AuthorizerId = (authorizer ?? operatorUser).Id,
            AuthorizerName = (authorizer ?? operatorUser).Name,
            Total = decimal.Round(total ?? items.Sum(item => item.Total), 2),
            Items = items.Select(item => new PdvActionLogItem
            {
                ProductId = item.Product.Id,
                Code = item.Product.Ean,
                Name = item.Product.Name,
                Quantity = item.Quantity,
                UnitPrice = item.Product.Price,
                Total = decimal.Round(item.Total, 2)
            }).ToList()
        };
        // Local copy, so the background save keeps this store even if the field changes later.
        var store = Store;
        // The save runs in the background and is not awaited, so the cancel goes on at once and a
        // failed save is not reported here.
        _ = Task.Run(() => store.SaveActionLogAsync(log));
    }

    /// <summary>
    /// The tab flags below are active only when their setting allows them and the current tab
    /// matches.
    /// </summary>
    private bool WhatsAppTabAvailable => Settings.WhatsAppTabEnabled;

    private bool WhatsAppTabActive => WhatsAppTabAvailable && ActiveAppTab == "whatsapp";

    private bool DeliveryTabAvailable => Settings.DeliveryTabEnabled;

    private bool DeliveryTabActive => DeliveryTabAvailable && ActiveAppTab == "delivery";

    private bool ZeDeliveryTabAvailable => Settings.ZeDeliveryTabEnabled;

    private bool ZeDeliveryTabActive => ZeDeliveryTabAvailable && ActiveAppTab == "zedelivery";

    private bool RetaguardaTabAvailable => Settings.RetaguardaTabEnabled;

    private bool RetaguardaTabActive => RetaguardaTabAvailable && ActiveAppTab == "retaguarda";

    private bool QuotationTabAvailable => Settings.Tables.QuotationsEnabled;

    private bool QuotationTabActive => QuotationTabAvailable && ActiveAppTab == "quotations";

    /// <summary>
    /// Changes the active tab; a tab that is disabled or unknown falls back to "products".
    /// </summary>
    private async Task SelectAppTabAsync(string tab)
    {
        // For example "delivery" with the delivery tab turned off in settings gives "products".
        ActiveAppTab = tab == "whatsapp" && WhatsAppTabAvailable
            ? "whatsapp"
            : tab == "delivery" && DeliveryTabAvailable
            ? "delivery"
            : tab == "quotations" && QuotationTabAvailable
                ? "quotations"
                : tab == "zedelivery" && ZeDeliveryTabAvailable
                    ? "zedelivery"
                : tab == "retaguarda" && RetaguardaTabAvailable
                    ? "retaguarda"
            : "products";
        // Quotations are loaded before the render, so the tab opens with its list filled.
        if (ActiveAppTab == "quotations")
            await LoadQuotationsAsync();
        await InvokeAsync(StateHasChanged);
        if (ActiveAppTab == "products")
            await FocusSearch();
    }

    /// <summary>
    /// Fire-and-forget toast sent through InvokeAsync, so it can be called from a background
    /// thread.
    /// </summary>
    private void AutoFoodNotice(string message) =>
        _ = InvokeAsync(() => ShowToast(message));

    /// <summary>
    /// Needs the feature turned on and at least one scale configured.
    /// </summary>
    private bool AutoFoodAvailable =>
        Settings.AutoFood.Enabled && Settings.AutoFood.Scales.Count > 0;

    private Task OpenAutoFoodFromHeaderAsync() => OpenAutoFoodAsync("");

    /// <summary>
    /// Refuses to open when AutoFood is unavailable, and says where to turn it on.
    /// </summary>
    private async Task OpenAutoFoodAsync(string search)
    {
        if (!AutoFoodAvailable)
        {
            AutoFoodNotice("Ative o AutoFood em Configurações > Balanças.");
            return;
        }
        // Other floating panels close first so that only AutoFood is open.
        CloseFloatingPanels();
        AutoFoodInitialSearch = search;
        AutoFoodOpen = true;
        await LoadAutoFoodAsync();
        // The first load finishes before the timed refresh starts.
        StartAutoFoodRefresh();
    }

    private async Task CloseAutoFoodAsync()
    {
        // The flag is cleared first so a refresh tick already in flight skips its load.
        AutoFoodOpen = false;
        AutoFoodInitialSearch = "";
        CloseAutoFoodImage();
        // Cancelling stops the background loop, and disposing frees the token source.
        AutoFoodRefreshCancellation?.Cancel();
        AutoFoodRefreshCancellation?.Dispose();
        AutoFoodRefreshCancellation = null;
        await InvokeAsync(StateHasChanged);
        await FocusSearch();
    }

    /// <summary>
    /// Quiet loads skip the busy state and its extra render, so timed refreshes do not flicker.
    /// </summary>
    private async Task LoadAutoFoodAsync(bool quiet = false)
    {
        if (!quiet)
        {
            AutoFoodBusy = true;
            await InvokeAsync(StateHasChanged);
        }
        try
        {
            // On failure this assignment is skipped, so the last list stays shown with the error
            // message.
            AutoFoodTickets = await AutoFoodDatabase.ListAsync(Settings.AutoFood, null);
            AutoFoodMessage = "";
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "AutoFood: listar pesagens");
            AutoFoodMessage = $"Não foi possível ler o AutoFood: {ex.Message}";
        }
        finally
        {
            // Busy is cleared in finally so an error cannot leave the panel stuck as loading.
            AutoFoodBusy = false;
        }
        await InvokeAsync(StateHasChanged);
    }

    private void StartAutoFoodRefresh()
    {
        // Cancels the previous loop so that only one refresh loop runs.
        AutoFoodRefreshCancellation?.Cancel();
        AutoFoodRefreshCancellation?.Dispose();
        // Linked to SyncCancellation, so cancelling that token also ends this loop.
        AutoFoodRefreshCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(SyncCancellation.Token);
        var token = AutoFoodRefreshCancellation.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Task.Delay throws OperationCanceledException on cancel, which ends the loop
                    // without logging.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    // The open flag is checked on the renderer each tick, so a closed panel does
                    // no reload.
                    await InvokeAsync(() =>
                        AutoFoodOpen ? LoadAutoFoodAsync(true) : Task.CompletedTask);
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other error is logged and ends the loop; it is not restarted until the panel
                // is opened again.
                AppErrorLog.Write(ex, "AutoFood: sincronizar lista");
            }
        });
    }

    private async Task SelectAutoFoodTicketAsync(AutoFoodTicket ticket)
    {
        // Only tickets with status "A" can be pulled; any other status shows its label and the
        // card menu where it can be changed.
        if (ticket.Status != "A")
        {
            AutoFoodNotice(
                $"A comanda {ticket.Code} está " +
                $"{AutoFoodStatus.Label(ticket.Status).ToLowerInvariant()}. Ajuste o status pelo menu do card para puxá-la.");
            return;
        }
        // On success the panel closes; on failure the list reloads quietly so the ticket shows its
        // current state.
        if (await AddAutoFoodTicketAsync(ticket))
            await CloseAutoFoodAsync();
        else
            await LoadAutoFoodAsync(true);
    }
}
