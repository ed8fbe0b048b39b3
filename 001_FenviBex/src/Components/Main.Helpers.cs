/*
 * Holds the injected services and most of the UI state of the Main component, along with a set of
 * static helpers. The static constructor builds one shared HttpClient. BuildProducts generates the
 * demo catalog that fills Products whenever a Main instance is created. The print helpers append
 * tagged lines to a StringBuilder carried inside a PaymentPrintLayout that is passed by ref, so
 * successive calls extend the same output. Scale progress callbacks go through InvokeAsync before
 * they change any field and re-render.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using FenviBex.Data;
using FenviBex.Hardware;
using FenviBex.Licensing;
using FenviBex.Models;
using FenviBex.Quotations;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main
{
    /// <summary>
    /// Runs once for the Main type, before its first use, so every component instance shares the
    /// single UpdateHttp client built here.
    /// </summary>
    static Main()
    {
        // The handler decompresses every compression scheme it supports, so callers read plain
        // content without checking Content-Encoding themselves.
        UpdateHttp = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            // Replaces HttpClient's 100-second default. Any request through this client that runs
            // longer than ten minutes is cancelled with a timeout.
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// Builds 4 rounds of the 32 seed items, giving 128 products. Ids run from 1 to 128 in
    /// insertion order, because each Id is read from products.Count before the Add.
    /// </summary>
    static List<Product> BuildProducts()
    {
        (string Name, string Department, decimal Price, string Icon)[] seeds =
        [
            ("Coca-Cola 2L", "Bebidas", 10.90m, "🥤"),
            ("Pepsi 2L", "Bebidas", 9.90m, "🥤"),
            ("Água Mineral 500ml", "Bebidas", 3.00m, "💧"),
            ("Fanta Laranja 2L", "Bebidas", 8.90m, "🍊"),
            ("Sprite 2L", "Bebidas", 8.90m, "🥤"),
            ("Suco de Laranja 1L", "Bebidas", 7.90m, "🧃"),
            ("Energético 473ml", "Bebidas", 11.50m, "⚡"),
            ("Água com Gás 500ml", "Bebidas", 3.50m, "🫧"),
            ("Pão Francês", "Padaria", 1.20m, "🥖"),
            ("Pão de Queijo", "Padaria", 4.50m, "🧀"),
            ("Croissant", "Padaria", 7.90m, "🥐"),
            ("Bolo de Chocolate", "Padaria", 12.90m, "🍰"),
            ("Sonho", "Padaria", 5.50m, "🍩"),
            ("Coxinha", "Padaria", 7.00m, "🍗"),
            ("Arroz 5kg", "Mercearia", 29.90m, "🍚"),
            ("Feijão 1kg", "Mercearia", 8.90m, "🫘"),
            ("Café 500g", "Mercearia", 18.90m, "☕"),
            ("Açúcar 1kg", "Mercearia", 5.50m, "🧂"),
            ("Macarrão 500g", "Mercearia", 4.90m, "🍝"),
            ("Óleo de Soja", "Mercearia", 7.80m, "🫗"),
            ("Presunto 200g", "Frios", 8.90m, "🥩"),
            ("Mussarela 200g", "Frios", 10.90m, "🧀"),
            ("Mortadela 200g", "Frios", 6.90m, "🥪"),
            ("Requeijão", "Frios", 9.50m, "🧀"),
            ("Shampoo", "Higiene", 14.90m, "🧴"),
            ("Sabonete", "Higiene", 3.50m, "🧼"),
            ("Creme Dental", "Higiene", 6.90m, "🪥"),
            ("Papel Higiênico", "Higiene", 18.90m, "🧻"),
            ("Detergente", "Limpeza", 3.20m, "🧽"),
            ("Desinfetante", "Limpeza", 8.50m, "🧴"),
            ("Sabão em Pó", "Limpeza", 15.90m, "🧺"),
            ("Água Sanitária", "Limpeza", 6.40m, "🧹")
        ];

        var products = new List<Product>();

        // Round 0 keeps the seed name. Rounds 1 to 3 append round+1, as in "Sprite 2L 2", and add
        // 0.35 per round to the price. In round 3, Coca-Cola 2L costs 10.90 + 1.05 = 11.95.
        for (var round = 0; round < 4; round++)
        {
            for (var index = 0; index < seeds.Length; index++)
            {
                var seed = seeds[index];
                // Adding the count to 1000000000 yields a 10-digit string. For count 5 this is
                // "1000000005", and the EAN becomes "7891000000005", 13 characters long. The
                // last-10 Substring keeps that length fixed for any count this loop can reach.
                var digits = (1000000000L + products.Count).ToString();

                // Stock = 5 + (index*7 + round*3) % 80, so it always falls between 5 and 84. For
                // example, index 12 in round 2 gives (84+6)%80 = 10, and stock 15.
                products.Add(new Product
                {
                    Id = products.Count + 1,
                    Name = round == 0 ? seed.Name : $"{seed.Name} {round + 1}",
                    Department = seed.Department,
                    Price = seed.Price + round * 0.35m,
                    Icon = seed.Icon,
                    Ean = "789" + digits.Substring(digits.Length - 10),
                    Stock = 5 + (index * 7 + round * 3) % 80
                });
            }
        }

        return products;
    }

    /// <summary>
    /// These properties are assigned by Blazor's dependency injection when the component is
    /// created. The default! initializer only silences nullable warnings; the properties are not
    /// usable inside field initializers.
    /// </summary>
    [Inject] DeliveryAppService DeliveryApp { get; set; } = default!;
    [Inject] NinetyNineService NinetyNine { get; set; } = default!;
    [Inject] IfoodService Ifood { get; set; } = default!;
    [Inject] DeliveryStore DeliveryStore { get; set; } = default!;
    [Inject] PdvShortcutBridge ShortcutBridge { get; set; } = default!;
    [Inject] RetaguardaHostBridge RetaguardaBridge { get; set; } = default!;
    [Inject] ZeDeliveryHostBridge ZeBridge { get; set; } = default!;
    [Inject] WhatsAppHostBridge WhatsAppBridge { get; set; } = default!;
    [Inject] IServiceProvider Services { get; set; } = default!;
    [Inject] ICheckoutScaleService CheckoutScale { get; set; } = default!;
    [Inject] IPrinterService Printer { get; set; } = default!;
    [Inject] IJSRuntime JS { get; set; } = default!;

    string RequestedPermission = "";
    string RequestedContent = "";
    string ActiveAppTab = "products";
    string AutoFoodMessage = "";
    string AutoFoodInitialSearch = "";
    IReadOnlyList<AutoFoodTicket> AutoFoodTickets = Array.Empty<AutoFoodTicket>();
    string AutoFoodImageMessage = "";
    readonly List<CanceledCartLine> CanceledCartLines = [];
    string CartItemSearchText = "";
    string CashChangeDigits = "";
    string CashChangeError = "";
    string CashChangeMethod = "";
    string CashActionMode = "";
    string CashOperationMessage = "";
    string CashReceiptText = "";
    string CashReceiptTitle = "Comprovante de caixa";
    List<CashSession> CashSessions = [];
    List<CashOperationRecord> CashOperations = [];
    List<CashPaymentTotal> CashExpectedTotals = [];
    string CashReviewSessionId = "";
    string CashReviewAuthorizerName = "";
    List<CashChannelTotal> CashReviewChannels = [];
    string _cashDayWarning = "";
    List<CreditSyncPending> CreditSyncAlerts = [];
    readonly Dictionary<string, DateTimeOffset> CreditSyncWatch = [];
    string CreditSaleDueDate = "";
    string CreditDueDateInput = "";
    string CreditDueDateError = "";
    string ReceivablesMessage = "";
    List<ReceivableTitle> ReceivablesTitles = [];
    string DeliveryError = "";
    string CepStatus = "";
    string DeliverySettleBlocked = "";
    string ZeLinkSearch = "";
    string ZeLinkError = "";
    /// <summary>
    /// Each SemaphoreSlim(1, 1) works as an async mutex for its own area: delivery links, scanning,
    /// license checks and sync. Waiters on one gate do not block the others.
    /// </summary>
    readonly SemaphoreSlim DeliveryLinksGate = new(1, 1);
    string ProductionWarning = "";
    string DeliveryAppPromoPrice = "";
    int DeliveryAppPromoMinutes = 30;
    readonly SemaphoreSlim _scanGate = new(1, 1);
    string ExchangeMessage = "";
    string ExchangeProof = "cpf";
    List<DeliveryPriceRange> DeliveryPriceRanges = [];
    HashSet<int> DeliveryBlocked = [];
    List<string> IfoodCatalogErrors = [];
    string IfoodCatalogMessage = "";
    HashSet<string> IfoodLinkedItemIds = [];
    string IfoodLinkSearch = "";
    string IfoodLinkError = "";
    PdvLicenseEvaluation LicenseEvaluation = new(false, false, 0, null, "", "");
    readonly SemaphoreSlim LicenseGate = new(1, 1);
    string LicenseCode = "";
    string LicenseCodeMessage = "";
    /// <summary>
    /// Settings are stored under the "dados" folder beneath LocalPaths.Root. The store receives a
    /// MauiSecretVault instance.
    /// </summary>
    readonly SettingsStore SettingsStorage = new(Path.Combine(LocalPaths.Root, "dados"), new MauiSecretVault());
    readonly SemaphoreSlim SyncGate = new(1, 1);
    string ScaleDiagnostic = "";
    /// <summary>
    /// One token source is created per component instance. Cancelling it is the only way, within
    /// this code, to signal sync work that uses its token.
    /// </summary>
    readonly CancellationTokenSource SyncCancellation = new();
    TerminalSettings Settings = new();
    TerminalSettings SettingsDraft = new();
    string SettingsMessage = "";
    string SyncStatus = "Não configurado";
    string VerifiedDraft = "";
    List<CustomerData> KnownCustomers = [];
    List<PdvUser> PdvUsers = [];
    bool StartupLoading = true;
    string StartupMessage = "Carregando dados locais…";
    string LoginPin = "";
    string LoginMessage = "Selecione o usuário e informe o PIN.";
    string CustomerSearch = "";
    string SettingsErrorMessage = "";
    readonly Dictionary<string, bool> FiscalNfeChoices = [];
    string FiscalRecipientSaleId = "";
    readonly Dictionary<string, int> FiscalAutoAttempts = [];
    string NinetyNineSettingsMessage = "";
    string NinetyNineMenuMessage = "";
    List<string> NinetyNineMenuErrors = [];
    /// <summary>
    /// Each option carries an id, a label, a code and an icon. The ids are not in list order, so
    /// look methods up by Id, not by position.
    /// </summary>
    List<PaymentOption> AvailablePaymentMethods =
    [
        new PaymentOption(4, "Dinheiro", "01", "💵"),
        new PaymentOption(3, "Cartão Débito", "04", "💳"),
        new PaymentOption(2, "Cartão Crédito", "03", "💳"),
        new PaymentOption(5, "PIX", "17", "📱")
    ];
    readonly List<PaymentEntry> PaymentEntries = [];
    string PaymentAmountInput = "0";
    string PaymentError = "";
    List<PriceChoiceOption> PriceChoiceOptions = [];
    DateTime _priceChoiceLastKey = DateTime.MinValue;
    string QuickCustomerDocument = "";
    string QuickCustomerName = "";
    string QuickCustomerMessage = "";
    string QuickCustomerCheckedDocument = "";
    string QuickCustomerSaleId = "";
    readonly QuickPaymentPreferenceStore QuickPaymentStorage = new(LocalPaths.Data);
    List<QuickPaymentSlot> QuickPaymentSlots = [];
    /// <summary>
    /// Starts from Resolve applied to empty slot and method lists. The buttons list is therefore
    /// never null before preferences load.
    /// </summary>
    IReadOnlyList<ResolvedQuickPayment> QuickPaymentButtons = QuickPaymentPreferenceStore.Resolve(Array.Empty<QuickPaymentSlot>(), Array.Empty<LocalPaymentMethod>(), 4);
    string QuickPaymentConfirmLabel = "";
    IReadOnlyList<Quotation> Quotations = Array.Empty<Quotation>();
    string QuotationMessage = "";
    string TabletServerKey = "";
    string TabletServerMessage = "";
    IReadOnlyList<TableAppOrder> TabletOrders = Array.Empty<TableAppOrder>();
    IReadOnlyList<TableAppCall> TabletCalls = Array.Empty<TableAppCall>();
    string TabletOrderInCart = "";
    HashSet<string> TabletAlertedIds = [];
    /// <summary>
    /// These snapshot fields are volatile and are replaced as whole objects. A reader on another
    /// thread sees either the old reference or the new one, never a partly built one.
    /// </summary>
    volatile TableAppCatalogSnapshot TabletCatalog = new("", Array.Empty<TableAppCategory>(), Array.Empty<TableAppProduct>());
    volatile IReadOnlyDictionary<int, string> TabletProductImages = new Dictionary<int, string>();
    volatile IReadOnlyDictionary<string, string> TabletDepartmentImages = new Dictionary<string, string>();
    string TabletAlertMessage = "";
    bool TablesAvailable = true;
    string TableMessage = "";
    string TableSettingsStatus = "Não verificado";
    IReadOnlyList<TableSummary> TableMap = Array.Empty<TableSummary>();
    IReadOnlyDictionary<long, string> TableNames = new Dictionary<long, string>();
    Dictionary<int, decimal> LoadedTableQuantities = [];
    string PendingTableClosingId = "";
    IReadOnlyList<TableClosingJournal> PendingTableClosings = Array.Empty<TableClosingJournal>();
    volatile WaiterCatalogSnapshot WaiterMenu = WaiterCatalogSnapshot.Empty;
    /// <summary>
    /// A concurrent dictionary, so waiter close results can be written off the render thread. Keys
    /// match case-insensitively, so "A1" and "a1" are the same entry.
    /// </summary>
    readonly ConcurrentDictionary<string, WaiterCloseResult> WaiterClosedResults = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// "Favoritos" and "Outros" are not departments in the seed list. "Favoritos" is also the
    /// starting value of SelectedCategory.
    /// </summary>
    string[] Categories = ["Favoritos", "Bebidas", "Padaria", "Mercearia", "Frios", "Higiene", "Limpeza", "Outros"];
    Dictionary<string, LocalDepartment> DepartmentsByName = new(StringComparer.OrdinalIgnoreCase);
    readonly string[] Ufs = ["AC", "AL", "AP", "AM", "BA", "CE", "DF", "ES", "GO", "MA", "MT", "MS", "MG", "PA", "PB", "PR", "PE", "PI", "RJ", "RN", "RS", "RO", "RR", "SC", "SP", "SE", "TO"];
    readonly string[] Digits1To9 = ["1", "2", "3", "4", "5", "6", "7", "8", "9"];
    readonly string[] QuickValues = ["5", "10", "15", "20"];
    readonly string[] KeyboardNumbers = ["1", "2", "3", "4", "5", "6", "7", "8", "9", "0"];
    readonly string[] KeyboardRow1 = ["Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P"];
    readonly string[] KeyboardRow2 = ["A", "S", "D", "F", "G", "H", "J", "K", "L"];
    readonly string[] KeyboardRow3 = ["Z", "X", "C", "V", "B", "N", "M"];
    /// <summary>
    /// Each Main instance gets its own 128-item list from BuildProducts, so changes to one
    /// component's Products do not affect another's.
    /// </summary>
    readonly List<Product> Products = BuildProducts();
    string ProductPreviewImage = "";
    string ProductPreviewName = "";
    string ProductPreviewIcon = "📦";
    readonly List<CartItem> Cart = [];
    readonly List<SuspendedSale> SuspendedSales = [];
    string SelectedCategory = "Favoritos";
    string _searchText = "";
    string _searchDomText = "";
    int CurrentPage = 1;
    int SaleNumber = 123;
    decimal NextQuantity = 1m;
    CustomerData Customer = new();
    string CustomerError = "";
    string CashDigits = "";
    string QtyInput = "1";
    string CheckoutScaleProductName = "";
    string CheckoutScaleMessage = "Capturando peso";
    string CheckoutScaleStatusClass = "waiting";
    readonly CheckoutScaleOperationGuard CheckoutScaleOperation = new();
    string ConsultText = "";
    int ConsultSelectedIndex = -1;
    string UnknownProductCode = "";
    string UnknownProductName = "";
    string UnknownProductReason = "";
    string DiscountEditMode = "value";
    string DiscountInput = "";
    List<SaleSnapshot> FiscalSales = [];
    List<FiscalDocument> FiscalDocuments = [];
    string FiscalSalesMessage = "";
    string FiscalReceiptText = "";
    string FiscalReceiptTitle = "Espelho do documento";
    string FiscalReceiptSubtitle = "";
    string FiscalReceiptTarget = "";
    string PrintQuestionTitle = "Deseja imprimir?";
    string PrintQuestionText = "";
    string PrintQuestionPositiveText = "Sim, imprimir";
    string PrintQuestionNegativeText = "Não";
    string NfeCompletionDocumentId = "";
    string NfeCompletionText = "";
    List<FiscalAttempt> FiscalCorrectionAttempts = [];
    string FiscalCorrectionMessage = "";
    string ReceiptText = "";
    string ToastText = "";
    IReadOnlyList<string> MarketImages = Array.Empty<string>();
    string CurrentMarketImage = "";
    string ShowcaseProductImage = "";
    string ShowcaseProductName = "";
    string ConsultPriceCode = "";
    decimal ConsultPriceMultiplier = 1m;
    string SaleNote = "";
    string SaleNoteDraft = "";

    /// <summary>
    /// Wraps a JsonElement so helpers such as ReadStringProperty can take it by ref together with
    /// other per-call state.
    /// </summary>
    struct JsonRoot
    {
        public JsonElement root;
    }

    /// <summary>
    /// Shared state for the payment print helpers. They receive it by ref, so all appends land in
    /// the same Output.
    /// </summary>
    struct PaymentPrintLayout
    {
        public StringBuilder Output;
        public string Rule;
        public int Width;
        public int LabelWidth;
    }

    /// <summary>
    /// True only for a non-empty string made entirely of '-', such as "-" or "---". It is false for
    /// "" and for "-5". A null value throws on .Length.
    /// </summary>
    internal static bool IsLineCancelInput(string value) => value.Length > 0 && value.All(c => c == '-');

    /// <summary>
    /// Returns "" when the property is missing or is not a JSON string; numbers and JSON null also
    /// give "". Otherwise it returns the value trimmed, so "  abc " becomes "abc". TryGetProperty
    /// throws if root is not a JSON object.
    /// </summary>
    static string ReadStringProperty(string name, ref JsonRoot json)
    {
        if (!json.root.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String) return "";

        return (property.GetString() ?? "").Trim();
    }

    // Agrupa o que existe; evita separador repetido quando um campo técnico está vazio.
    internal static string JoinPrintValues(string separator, params string[] parts)
    {
        // Parts are trimmed only after blank ones are dropped. For example, (" | ", "A", "  ", " B
        // ") gives "A | B".
        return string.Join(separator, parts
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Select(part => part.Trim()));
    }

    /// <summary>
    /// When the document has an error code, it is written in front of the message with ": ", so
    /// code "X1" with message "Falha" gives "X1: Falha". Otherwise only the message is returned,
    /// which may itself be empty.
    /// </summary>
    internal static string FiscalDocumentError(FiscalDocument document)
    {
        return string.IsNullOrWhiteSpace(document.ErrorCode)
            ? document.ErrorMessage
            : document.ErrorCode + ": " + document.ErrorMessage;
    }

    /// <summary>
    /// The scale reports progress through this callback. InvokeAsync runs the update on the
    /// component's dispatcher before fields change and StateHasChanged is called.
    /// </summary>
    private void ApplyCheckoutScaleProgress(CheckoutScaleProgress update)
    {
        _ = InvokeAsync(() =>
        {
            // Drops progress that arrives after the dialog has closed or reading has stopped, so a
            // late reading cannot overwrite the final status.
            if (!CheckoutScaleOpen || !CheckoutScaleReading) return;

            CheckoutScaleMessage = update.Message;
            CheckoutScaleWeight = update.Weight;
            // Any kind other than Stable or Failed is shown as "oscillating".
            CheckoutScaleStatusClass = update.Kind switch
            {
                CheckoutScaleResponseKind.Stable => "stable",
                CheckoutScaleResponseKind.Failed => "failed",
                _ => "oscillating"
            };
            StateHasChanged();
        });
    }

    /// <summary>
    /// Prints a rule line, then the title in Width/2 columns on the line tagged [[DOUBLE]], then a
    /// [[NORMAL]] line that resets the style. With Width 48 and a 9-character title, left =
    /// (24-9)/2 = 7 and right = 24-9-7 = 8. A title longer than 24 is cut.
    /// </summary>
    static void PrintCenteredTitle(string title, ref PaymentPrintLayout layout)
    {
        layout.Output.AppendLine("[[NORMAL]][[LEFT]]" + layout.Rule);
        var width = layout.Width / 2;
        if (title.Length > width) title = title[..width];
        var left = (width - title.Length) / 2;
        layout.Output.AppendLine("[[NORMAL]][[LEFT]][[REVERSE]][[BOLD]][[DOUBLE]]" + new string(' ', left) + title + new string(' ', width - title.Length - left));
        layout.Output.AppendLine("[[NORMAL]] ");
    }

    /// <summary>
    /// The key is padded to 7 columns but never cut, so a key longer than 7 pushes the label right.
    /// The label is cut to LabelWidth. Key "F2" produces "F2" followed by five spaces before the
    /// label.
    /// </summary>
    static void PrintPaymentLine(string key, string label, ref PaymentPrintLayout layout)
    {
        if (label.Length > layout.LabelWidth) label = label[..layout.LabelWidth];
        layout.Output.AppendLine("[[NORMAL]][[LEFT]][[BOLD]][[MEDIUM]]" + key.PadRight(7) + label);
    }

    /// <summary>
    /// Predicate that removes the credit-sale method from a list of payment options, by comparing
    /// Id with CreditSaleMethodId.
    /// </summary>
    bool IsNotCreditSaleMethod(PaymentOption method) => method.Id != CreditSaleMethodId;

    /// <summary>
    /// Parameterless shortcut that always calls RefreshTableMapAsync with true.
    /// </summary>
    Task ReloadTableMap() => RefreshTableMapAsync(true);
}
