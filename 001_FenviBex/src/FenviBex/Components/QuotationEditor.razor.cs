/*
 * A Blazor component that builds its markup in code to create or edit a sales quotation: a
 * customer, a seller, a validity date, item lines, notes, and a discount and surcharge over the
 * whole quotation. Parameters bring in the saved quotation (or none for a new one), the product,
 * customer and seller lists used for lookup, and callbacks to the parent screen. OnParametersSet
 * copies the saved quotation into private fields once. From then on those fields are the working
 * state: event handlers change them and the next render reads them. Item entry runs from a product
 * search through quantity, price and discount into AddItem, which adds a line to Lines or replaces
 * one. Totals are computed properties that are worked out again on every render. Save checks the
 * fields and passes a new Quotation to OnSave; what happens after that is up to the parent.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;
using FenviBex.Quotations;

namespace FenviBex.Components;

/// <summary>
/// Everything the user changes lives in private fields. The component never writes back into
/// Source; a saved result exists only as the Quotation handed to OnSave.
/// </summary>
public class QuotationEditor : ComponentBase
{
    /// <summary>
    /// Null means a new quotation. When it is set, it supplies the header number, status and issue
    /// date, and the Id, Number and Revision reused by Save.
    /// </summary>
    [Parameter] public Quotation? Source { get; set; }
    /// <summary>
    /// Passed unchanged into every Quotation built by Save.
    /// </summary>
    [Parameter] public long BranchId { get; set; }
    [Parameter] public long OperatorId { get; set; }
    [Parameter] public EventCallback<Quotation> OnSave { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }
    /// <summary>
    /// Invoked with the selected customer, or with null when none is selected. The parent sends the
    /// resulting record back through CustomerResult and CustomerResultVersion.
    /// </summary>
    [Parameter] public EventCallback<CustomerData> OnRegisterCustomer { get; set; }
    [Parameter] public CustomerData? CustomerResult { get; set; }
    /// <summary>
    /// The parent must change this number each time it delivers a CustomerResult. OnParametersSet
    /// applies a result only when this value differs from SeenCustomerVersion, so re-rendering the
    /// same parameters does not apply the same customer twice.
    /// </summary>
    [Parameter] public int CustomerResultVersion { get; set; }
    /// <summary>
    /// The source list for QuotationSearch.Products in both the result list and ResolveProduct.
    /// Stock and price are shown exactly as these objects hold them.
    /// </summary>
    [Parameter] public IReadOnlyList<Product> Products { get; set; } = Array.Empty<Product>();
    [Parameter] public IReadOnlyList<CustomerData> Customers { get; set; } = Array.Empty<CustomerData>();
    /// <summary>
    /// Fills the seller select. Save also looks up the chosen seller here to get the name it
    /// stores.
    /// </summary>
    [Parameter] public IReadOnlyList<PdvUser> Sellers { get; set; } = Array.Empty<PdvUser>();
    [Parameter] public string OperatorName { get; set; } = "";
    [Parameter] public string TerminalId { get; set; } = "";

    /// <summary>
    /// Money, quantities, stock and percentages are displayed in this culture, for example 1234.5
    /// as "R$ 1.234,50". The number inputs instead read and write with the invariant culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>
    /// The price typed for the item being entered. Zero makes EntryPrice fall back to the selected
    /// product's price.
    /// </summary>
    private decimal UnitPrice;
    /// <summary>
    /// Zero means no seller is chosen. It matches the value of the "Selecione" option, and Save
    /// refuses to continue while it is zero.
    /// </summary>
    private long SellerId;
    /// <summary>
    /// Holds the Id of the line whose action menu is open, or null when no menu is open. Only one
    /// menu can be open at a time.
    /// </summary>
    private string? ItemMenu;
    /// <summary>
    /// Set on the first OnParametersSet so Source is copied into the fields only once. Later
    /// parameter updates from the parent then do not wipe out the user's edits.
    /// </summary>
    private bool Loaded;
    private int SeenCustomerVersion;
    private CustomerData? SelectedCustomer;
    private Product? SelectedProduct;
    /// <summary>
    /// When set, the entry row edits this existing line instead of adding a new one. AddItem
    /// replaces the line with the same Id, and Save refuses to run until the edit is finished or
    /// cancelled.
    /// </summary>
    private QuotationItem? EditingItem;
    private bool CustomerListOpen;
    private bool ProductListOpen;
    private ElementReference ProductRef;
    private ElementReference QuantityRef;
    /// <summary>
    /// Focus requests are stored as flags and carried out in OnAfterRenderAsync. At that point the
    /// ElementReferences captured during render point at real elements.
    /// </summary>
    private bool FocusQuantity;
    private bool FocusProduct;
    /// <summary>
    /// These three inputs hold raw numbers whose meaning depends on their matching mode field: an
    /// amount in reais in "value" mode, or a percentage in "percent" mode. DiscountAmount turns
    /// them into reais.
    /// </summary>
    private decimal ItemDiscountInput;
    private decimal GeneralDiscountInput;
    private decimal SurchargeInput;

    private string CustomerSearch = "";
    private string Phone = "";
    private string Email = "";
    private string ProductSearch = "";
    private string Notes = "";
    private string Error = "";
    /// <summary>
    /// The starting validity for a new quotation. For a saved one, OnParametersSet replaces it with
    /// the stored date.
    /// </summary>
    private DateTime ValidUntil = DateTime.Today.AddDays(7);
    private decimal Quantity = 1;
    /// <summary>
    /// The working list of quotation lines, in display order. It is changed in place by AddItem,
    /// Remove and the load from Source, and a copy of it goes into the saved Quotation.
    /// </summary>
    private readonly List<QuotationItem> Lines = new();
    /// <summary>
    /// -1 means no row is highlighted. Typing resets the highlight to 0 whenever there are results.
    /// </summary>
    private int CustomerIndex = -1;
    private int ProductIndex = -1;
    private IReadOnlyList<CustomerData> CustomerResults = Array.Empty<CustomerData>();
    private IReadOnlyList<Product> ProductResults = Array.Empty<Product>();
    /// <summary>
    /// Mode strings are compared literally. Only "percent" turns on percentage handling; anything
    /// else is treated as an amount in reais.
    /// </summary>
    private string ItemDiscountMode = "value";
    private string GeneralDiscountMode = "value";
    /// <summary>
    /// Chooses which adjustment input is shown, "discount" or "surcharge". Both values stay in
    /// effect whichever tab is showing.
    /// </summary>
    private string AdjustTab = "discount";
    private string SurchargeMode = "value";

    /// <summary>
    /// The integer passed to each builder call is a sequence number that Blazor's diffing uses to
    /// match output between renders. The numbers are fixed literals that increase through the
    /// method, and rows inside a loop reuse the same numbers on every pass. New markup needs its
    /// own numbers placed in order rather than shifted existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "quotation-editor");
        // Any click that bubbles up to the outer section closes the customer list, the product
        // list and the item menu. Regions that must stay open attach stopPropagation so their own
        // clicks never reach this handler.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseOverlays));

        // Cabeçalho: voltar, título, status e ações
        builder.OpenElement(3, "header");
        builder.AddAttribute(4, "class", "quotation-editor-head");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "quotation-back");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "aria-label", "Voltar para a lista");
        // Both the arrow button and "Cancelar" just invoke OnBack. Unsaved changes exist only in
        // this component, so leaving discards them without asking.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddMarkupContent(10, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M15 18l-6-6 6-6\"></path></svg>");
        builder.CloseElement();
        builder.AddMarkupContent(11, " ");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "quotation-editor-title");
        builder.OpenElement(14, "div");
        builder.OpenElement(15, "h2");
        // The number is padded to six digits, so 42 appears as "Orçamento nº 000042". A new
        // quotation shows a fixed title instead.
        builder.AddContent(16, Source == null ? "Novo orçamento" : $"Orçamento nº {Source.Number:000000}");
        builder.CloseElement();
        builder.OpenElement(17, "small");
        builder.AddMarkupContent(18, "Emissão ");
        builder.AddContent(19, Issued.ToString("dd/MM/yyyy HH:mm"));
        builder.AddMarkupContent(20, " · Operador ");
        // A saved quotation keeps the operator who created it. A new one shows the current
        // OperatorName parameter.
        builder.AddContent(21, Source?.OperatorName ?? OperatorName);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(22, " ");
        builder.OpenElement(23, "span");
        builder.AddAttribute(24, "class", "quotation-status " + StatusClass);
        builder.AddContent(25, StatusLabel);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "quotation-editor-actions");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "quotation-btn light");
        builder.AddAttribute(31, "type", "button");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnBack));
        builder.AddContent(33, "Cancelar");
        builder.CloseElement();
        builder.OpenElement(34, "button");
        builder.AddAttribute(35, "class", "quotation-btn light");
        builder.AddAttribute(36, "type", "button");
        // The draft button calls Save(false), which skips the customer and item checks. The
        // primary button calls Save(true), which requires both and marks the quotation as open.
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(false)));
        builder.AddContent(38, "Salvar rascunho");
        builder.CloseElement();
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "quotation-btn primary");
        builder.AddAttribute(41, "type", "button");
        builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Save(true)));
        builder.AddMarkupContent(43, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M5 12l5 5L20 7\"></path></svg>Salvar orçamento");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Error carries the latest validation message. Successful AddItem, PickProduct and
        // EditItem clear it, and ApplyCustomer overwrites it.
        if (Error.Length > 0)
        {
            builder.OpenElement(44, "p");
            builder.AddAttribute(45, "class", "quotation-message");
            builder.AddAttribute(46, "role", "alert");
            builder.AddContent(47, Error);
            builder.CloseElement();
        }

        // Dados do orçamento: cliente, contato, vendedor e validade
        builder.OpenElement(48, "section");
        builder.AddAttribute(49, "class", "quotation-card quotation-data-card");
        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "quotation-data-row");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "quotation-field quotation-lookup quotation-customer-field");
        // Stops clicks in the customer field and its result list from bubbling to the section's
        // CloseOverlays handler. Otherwise choosing a result would close the list in the same
        // click.
        builder.AddEventStopPropagationAttribute(54, "onclick", true);
        builder.AddMarkupContent(55, "<span>Cliente <i>*</i></span> ");
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "quotation-customer-input");
        builder.OpenElement(58, "span");
        builder.AddAttribute(59, "class", "quotation-input-icon");
        builder.AddMarkupContent(60, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m20 20-3.5-3.5\"></path></svg>");
        builder.OpenElement(61, "input");
        builder.AddAttribute(62, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, CustomerKey));
        builder.AddAttribute(63, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            // Focusing the box reopens the list only when there is non-blank text and no customer
            // has been picked yet.
            CustomerListOpen = CustomerSearch.Trim().Length > 0 && SelectedCustomer == null;
        }));
        builder.AddAttribute(64, "placeholder", "Nome, CPF/CNPJ, telefone ou e-mail");
        builder.AddAttribute(65, "autocomplete", "off");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(CustomerSearch));
        // Bound on every keystroke instead of on change, so the result list updates while the user
        // types. The lambda stores the text first because CustomerTyped searches on
        // CustomerSearch.
        builder.AddAttribute(67, "oninput", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            CustomerSearch = value;
            CustomerTyped();
        }, CustomerSearch));
        // Tells the renderer that this event updates the element's "value", so the binding keeps
        // the DOM value and the rendered value consistent.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(68, " ");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "quotation-btn light compact");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterCustomer));
        // The same button registers a new customer or edits the selected one. RegisterCustomer
        // passes SelectedCustomer, which is null in the first case.
        builder.AddAttribute(73, "title", SelectedCustomer == null ? "Cadastrar um cliente novo" : "Editar o cadastro do cliente selecionado");
        builder.OpenElement(74, "svg");
        builder.AddAttribute(75, "viewBox", "0 0 24 24");
        builder.AddAttribute(76, "aria-hidden", "true");
        if (SelectedCustomer == null)
            builder.AddMarkupContent(77, "<path d=\"M12 5v14M5 12h14\"></path>");
        else
            builder.AddMarkupContent(78, "<path d=\"M4 20h4L19 9l-4-4L4 16z\"></path>");
        builder.CloseElement();
        builder.AddContent(79, SelectedCustomer == null ? "Cadastrar cliente" : "Editar cliente");
        builder.CloseElement();
        builder.CloseElement();

        // Whitespace-only text hides the list even while it is marked open, which matches the
        // trimmed check used on focus.
        if (CustomerListOpen && CustomerSearch.Trim().Length > 0)
        {
            builder.OpenElement(80, "div");
            builder.AddAttribute(81, "class", "quotation-results");
            builder.AddAttribute(82, "role", "listbox");
            if (CustomerResults.Count == 0)
                builder.AddMarkupContent(83, "<div class=\"quotation-results-empty\">Nenhum cliente encontrado. Use “Cadastrar cliente”.</div>");
            for (var index = 0; index < CustomerResults.Count; index++)
            {
                var c = CustomerResults[index];
                builder.OpenElement(84, "button");
                builder.AddAttribute(85, "type", "button");
                builder.AddAttribute(86, "role", "option");
                // The row whose index equals CustomerIndex is marked "selected". The arrow keys in
                // CustomerKey move that index.
                builder.AddAttribute(87, "class", "quotation-result customer " + (index == CustomerIndex ? "selected" : ""));
                // c is declared inside the loop body, so each button's lambda captures its own
                // customer rather than the last one.
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickCustomer(c)));
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "quotation-avatar");
                builder.AddContent(91, Initials(c.Name));
                builder.CloseElement();
                builder.OpenElement(92, "span");
                builder.AddAttribute(93, "class", "quotation-result-main");
                builder.OpenElement(94, "strong");
                builder.AddContent(95, c.Name);
                builder.CloseElement();
                builder.OpenElement(96, "small");
                builder.AddContent(97, CustomerLine(c));
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "quotation-result-side");
                // "City/UF" is shown only when City has text. A UF without a city is not
                // displayed.
                builder.AddContent(100, string.IsNullOrWhiteSpace(c.City) ? "" : c.City + "/" + c.Uf);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(101, " ");
        builder.OpenElement(102, "label");
        builder.AddAttribute(103, "class", "quotation-field");
        builder.AddMarkupContent(104, "<span>Telefone</span>");
        builder.OpenElement(105, "input");
        builder.AddAttribute(106, "placeholder", "(00) 00000-0000");
        builder.AddAttribute(107, "value", BindConverter.FormatValue(Phone));
        // Phone and e-mail are bound on change, not on input, so they update when the field loses
        // focus. ApplyCustomer overwrites both whenever a customer is picked.
        builder.AddAttribute(108, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Phone = value, Phone));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(109, " ");
        builder.OpenElement(110, "label");
        builder.AddAttribute(111, "class", "quotation-field");
        builder.AddMarkupContent(112, "<span>E-mail para envio</span>");
        builder.OpenElement(113, "input");
        builder.AddAttribute(114, "type", "email");
        builder.AddAttribute(115, "placeholder", "cliente@email.com");
        builder.AddAttribute(116, "value", BindConverter.FormatValue(Email));
        builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Email = value, Email));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(118, " ");
        builder.OpenElement(119, "label");
        builder.AddAttribute(120, "class", "quotation-field");
        builder.AddMarkupContent(121, "<span>Vendedor <i>*</i></span>");
        builder.OpenElement(122, "select");
        builder.AddAttribute(123, "value", BindConverter.FormatValue(SellerId));
        // The binder converts the chosen option's value to long. Each option's value is the
        // seller's Id, and "0" is the placeholder.
        builder.AddAttribute(124, "onchange", EventCallback.Factory.CreateBinder(this, (long value) => SellerId = value, SellerId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(125, "option");
        builder.AddAttribute(126, "value", "0");
        builder.AddContent(127, "Selecione");
        builder.CloseElement();
        foreach (var seller in Sellers)
        {
            builder.OpenElement(128, "option");
            builder.AddAttribute(129, "value", seller.Id);
            builder.AddContent(130, seller.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(131, " ");
        builder.OpenElement(132, "div");
        builder.AddAttribute(133, "class", "quotation-field");
        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "quotation-validity-label");
        builder.AddContent(136, "Validade");
        builder.OpenElement(137, "span");
        builder.AddAttribute(138, "class", "quotation-chips");
        // Each chip sets ValidUntil to today plus that many days. A chip is shown as active when
        // ValidDays, which counts from the issue date, equals its number. For a quotation issued
        // three days ago, clicking 7 gives ValidDays 10, so no chip is active.
        foreach (var days in new[] { 7, 15, 30 })
        {
            builder.OpenElement(139, "button");
            builder.AddAttribute(140, "type", "button");
            builder.AddAttribute(141, "class", ValidDays == days ? "active" : "");
            builder.AddAttribute(142, "title", days + " dias a partir de hoje");
            builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // days is the foreach iteration variable, so each chip's lambda keeps its own
                // value.
                ValidUntil = DateTime.Today.AddDays(days);
            }));
            builder.AddContent(144, days);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(145, "input");
        builder.AddAttribute(146, "type", "date");
        // HTML date inputs exchange values as yyyy-MM-dd. The invariant culture keeps parsing and
        // formatting independent of the server's culture.
        builder.AddAttribute(147, "value", BindConverter.FormatValue(ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(148, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime value) => ValidUntil = value, ValidUntil, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Faixa com o cadastro do cliente escolhido
        var customer = SelectedCustomer;
        // The strip is shown only for a customer picked from the list, applied from registration,
        // or matched while loading. Text typed into the search box alone does not produce it.
        if (customer != null)
        {
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "quotation-customer-strip");
            builder.OpenElement(151, "strong");
            builder.AddContent(152, customer.Name);
            builder.CloseElement();
            if (customer.Blocked)
                builder.AddMarkupContent(153, "<span class=\"quotation-status cancelled\">Bloqueado</span>");
            builder.OpenElement(154, "span");
            builder.OpenElement(155, "em");
            // Any Type other than "cnpj" is labelled CPF. The IE field further down appears only
            // for "cnpj".
            builder.AddContent(156, customer.Type == "cnpj" ? "CNPJ" : "CPF");
            builder.CloseElement();
            builder.AddContent(157, " ");
            // Text turns blank values into an em dash, so missing data still leaves a visible
            // placeholder in the strip.
            builder.AddContent(158, Text(QuotationSearch.FormatDocument(customer.Document)));
            builder.CloseElement();
            if (customer.Type == "cnpj")
            {
                builder.OpenElement(159, "span");
                builder.AddMarkupContent(160, "<em>IE</em> ");
                builder.AddContent(161, Text(customer.Ie));
                builder.CloseElement();
            }
            builder.OpenElement(162, "span");
            builder.AddAttribute(163, "class", "quotation-ellipsis");
            builder.AddAttribute(164, "title", Address(customer));
            builder.AddMarkupContent(165, "<em>End.</em> ");
            builder.AddContent(166, Text(Address(customer)));
            builder.CloseElement();
            builder.AddMarkupContent(167, " ");
            builder.OpenElement(168, "span");
            builder.AddMarkupContent(169, "<em>Cidade</em> ");
            builder.AddContent(170, Text(string.IsNullOrWhiteSpace(customer.City) ? "" : customer.City + "/" + customer.Uf));
            builder.CloseElement();
            builder.AddMarkupContent(171, " ");
            builder.OpenElement(172, "span");
            builder.AddMarkupContent(173, "<em>CEP</em> ");
            builder.AddContent(174, Text(customer.Cep));
            builder.CloseElement();
            builder.AddMarkupContent(175, " ");
            builder.OpenElement(176, "button");
            builder.AddAttribute(177, "type", "button");
            builder.AddAttribute(178, "class", "quotation-link");
            builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearCustomer));
            builder.AddContent(180, "Trocar");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // Itens: linha de lançamento e tabela
        builder.AddMarkupContent(181, " ");
        builder.OpenElement(182, "section");
        builder.AddAttribute(183, "class", "quotation-card quotation-items-card");
        builder.OpenElement(184, "div");
        // The "editing" class marks the entry row while an existing line is being changed rather
        // than a new one added.
        builder.AddAttribute(185, "class", "quotation-entry " + (EditingItem == null ? "" : "editing"));
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "quotation-field quotation-lookup");
        builder.AddEventStopPropagationAttribute(188, "onclick", true);
        builder.OpenElement(189, "span");
        // The label above the product box has three states: editing shows the line's name, a
        // picked product shows its code, price, unit and stock, and otherwise a hint is shown.
        if (EditingItem != null)
        {
            builder.AddMarkupContent(190, "<b class=\"quotation-editing-tag\">Editando item</b>");
            builder.AddContent(191, EditingItem.Name);
        }
        else if (SelectedProduct is { } picked)
        {
            builder.OpenElement(192, "b");
            builder.AddAttribute(193, "class", "quotation-picked-tag");
            builder.AddContent(194, Code(picked));
            builder.CloseElement();
            // Stock uses up to three decimals in pt-BR, so 12.5 appears as "12,5" and 3 as "3".
            builder.AddContent(195, $"{Money(picked.Price)} / {Unit(picked.Unit)} · estoque {picked.Stock.ToString("0.###", PtBr)}");
        }
        else
        {
            builder.AddContent(196, "Produto: Código, barras ou descrição");
        }
        builder.CloseElement();
        builder.AddMarkupContent(197, " ");
        builder.OpenElement(198, "span");
        builder.AddAttribute(199, "class", "quotation-input-icon");
        builder.AddMarkupContent(200, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"11\" cy=\"11\" r=\"7\"></circle><path d=\"m20 20-3.5-3.5\"></path></svg>");
        builder.OpenElement(201, "input");
        builder.AddAttribute(202, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ProductKey));
        builder.AddAttribute(203, "onfocus", EventCallback.Factory.Create<FocusEventArgs>(this, () =>
        {
            // Unlike the customer box, this one also stays closed during an edit, because an
            // edited line keeps its product unless one is picked.
            ProductListOpen = ProductSearch.Trim().Length > 0 && SelectedProduct == null && EditingItem == null;
        }));
        builder.AddAttribute(204, "placeholder", "Digite nome, código ou EAN...");
        builder.AddAttribute(205, "autocomplete", "off");
        builder.AddAttribute(206, "value", BindConverter.FormatValue(ProductSearch));
        builder.AddAttribute(207, "oninput", EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            ProductSearch = value;
            ProductTyped();
        }, ProductSearch));
        builder.SetUpdatesAttributeName("value");
        // Stores the element reference so OnAfterRenderAsync can move focus back here after an
        // item is added or an edit is cancelled.
        builder.AddElementReferenceCapture(208, reference => ProductRef = reference);
        builder.CloseElement();
        builder.CloseElement();

        if (ProductListOpen && ProductSearch.Trim().Length > 0)
        {
            builder.OpenElement(209, "div");
            builder.AddAttribute(210, "class", "quotation-results products");
            builder.AddAttribute(211, "role", "listbox");
            if (ProductResults.Count == 0)
                builder.AddMarkupContent(212, "<div class=\"quotation-results-empty\">Nenhum produto encontrado.</div>");
            else
                builder.AddMarkupContent(213, "<div class=\"quotation-result-head\"><span>Código</span><span>Produto</span><span>Un.</span><span>Estoque</span><span>Preço</span></div>");
            for (var index = 0; index < ProductResults.Count; index++)
            {
                var p = ProductResults[index];
                builder.OpenElement(214, "button");
                builder.AddAttribute(215, "type", "button");
                builder.AddAttribute(216, "role", "option");
                builder.AddAttribute(217, "class", "quotation-result product " + (index == ProductIndex ? "selected" : ""));
                // p is local to each pass of the loop, so every option picks its own product.
                builder.AddAttribute(218, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickProduct(p)));
                builder.OpenElement(219, "span");
                builder.AddContent(220, Code(p));
                builder.CloseElement();
                builder.OpenElement(221, "span");
                builder.AddAttribute(222, "class", "quotation-result-main");
                builder.OpenElement(223, "strong");
                builder.AddContent(224, p.Name);
                builder.CloseElement();
                builder.OpenElement(225, "small");
                builder.AddContent(226, "EAN ");
                builder.AddContent(227, Text(p.Ean));
                builder.AddContent(228, string.IsNullOrWhiteSpace(p.Department) ? "" : " · " + p.Department);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(229, "span");
                builder.AddContent(230, Unit(p.Unit));
                builder.CloseElement();
                builder.OpenElement(231, "span");
                // Stock at or below zero gets the "negative" class. It is only a visual cue;
                // AddItem does not check stock.
                builder.AddAttribute(232, "class", p.Stock <= 0 ? "negative" : "");
                builder.AddContent(233, p.Stock.ToString("0.###", PtBr));
                builder.CloseElement();
                builder.OpenElement(234, "b");
                builder.AddContent(235, Money(p.Price));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(236, " ");
        builder.OpenElement(237, "label");
        builder.AddAttribute(238, "class", "quotation-field");
        builder.AddMarkupContent(239, "<span>Qtd.</span>");
        builder.OpenElement(240, "input");
        builder.AddAttribute(241, "type", "number");
        // min and step are only browser hints. AddItem checks for itself that Quantity is greater
        // than zero.
        builder.AddAttribute(242, "min", "0.001");
        builder.AddAttribute(243, "step", "0.001");
        // Enter in the quantity, price or discount box calls AddItem, the same as pressing the
        // include button.
        builder.AddAttribute(244, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EntryKey));
        builder.AddAttribute(245, "value", BindConverter.FormatValue(Quantity, CultureInfo.InvariantCulture));
        builder.AddAttribute(246, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => Quantity = value, Quantity, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        // PickProduct and EditItem set FocusQuantity, and OnAfterRenderAsync uses this reference
        // to move focus here.
        builder.AddElementReferenceCapture(247, reference => QuantityRef = reference);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(248, " ");
        builder.OpenElement(249, "label");
        builder.AddAttribute(250, "class", "quotation-field");
        builder.AddMarkupContent(251, "<span>Preço unit.</span>");
        builder.OpenElement(252, "input");
        builder.AddAttribute(253, "type", "number");
        builder.AddAttribute(254, "min", "0");
        builder.AddAttribute(255, "step", "0.01");
        builder.AddAttribute(256, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EntryKey));
        // PickProduct fills this box with the product's price so it can be overridden. When the
        // product was resolved by typed code, it stays 0 and the product's own price is used.
        builder.AddAttribute(257, "value", BindConverter.FormatValue(UnitPrice, CultureInfo.InvariantCulture));
        builder.AddAttribute(258, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => UnitPrice = value, UnitPrice, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(259, " ");
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "quotation-field");
        builder.AddMarkupContent(262, "<span>Desconto</span> ");
        builder.OpenElement(263, "div");
        builder.AddAttribute(264, "class", "quotation-discount-input");
        builder.OpenElement(265, "span");
        builder.AddAttribute(266, "class", "quotation-segment");
        builder.AddAttribute(267, "role", "group");
        builder.AddAttribute(268, "aria-label", "Tipo do desconto do item");
        builder.OpenElement(269, "button");
        builder.AddAttribute(270, "type", "button");
        builder.AddAttribute(271, "class", ItemDiscountMode == "value" ? "active" : "");
        // Switching modes converts the current discount rather than keeping the raw number, as
        // SetItemDiscountMode shows.
        builder.AddAttribute(272, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetItemDiscountMode("value")));
        builder.AddContent(273, "R$");
        builder.CloseElement();
        builder.OpenElement(274, "button");
        builder.AddAttribute(275, "type", "button");
        builder.AddAttribute(276, "class", ItemDiscountMode == "percent" ? "active" : "");
        builder.AddAttribute(277, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetItemDiscountMode("percent")));
        builder.AddContent(278, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(279, " ");
        builder.OpenElement(280, "input");
        builder.AddAttribute(281, "type", "number");
        builder.AddAttribute(282, "min", "0");
        builder.AddAttribute(283, "step", "0.01");
        builder.AddAttribute(284, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, EntryKey));
        builder.AddAttribute(285, "aria-label", "Valor do desconto do item");
        builder.AddAttribute(286, "value", BindConverter.FormatValue(ItemDiscountInput, CultureInfo.InvariantCulture));
        builder.AddAttribute(287, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => ItemDiscountInput = value, ItemDiscountInput, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(288, " ");
        builder.OpenElement(289, "div");
        builder.AddAttribute(290, "class", "quotation-entry-total");
        builder.OpenElement(291, "span");
        // With a discount, the label shows its share of the gross amount: gross 200 with discount
        // 30 reads "Total (− 15%)".
        builder.AddContent(292, EntryDiscount > 0 ? "Total (− " + Percent(EntryDiscount, EntryGross) + ")" : "Total do item");
        builder.CloseElement();
        builder.OpenElement(293, "b");
        builder.AddContent(294, Money(EntryTotal));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(295, " ");
        builder.OpenElement(296, "div");
        builder.AddAttribute(297, "class", "quotation-entry-buttons");
        // The cancel button exists only in edit mode. For a new entry the fields are simply
        // overwritten or cleared after AddItem.
        if (EditingItem != null)
        {
            builder.OpenElement(298, "button");
            builder.AddAttribute(299, "class", "quotation-btn light");
            builder.AddAttribute(300, "type", "button");
            builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelEdit));
            builder.AddContent(302, "Cancelar");
            builder.CloseElement();
        }
        builder.OpenElement(303, "button");
        builder.AddAttribute(304, "class", "quotation-btn primary");
        builder.AddAttribute(305, "type", "button");
        builder.AddAttribute(306, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddItem));
        builder.OpenElement(307, "svg");
        builder.AddAttribute(308, "viewBox", "0 0 24 24");
        builder.AddAttribute(309, "aria-hidden", "true");
        if (EditingItem == null)
            builder.AddMarkupContent(310, "<path d=\"M12 5v14M5 12h14\"></path>");
        else
            builder.AddMarkupContent(311, "<path d=\"M5 12l5 5L20 7\"></path>");
        builder.CloseElement();
        builder.AddContent(312, EditingItem == null ? "Incluir" : "Atualizar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(313, " ");
        builder.OpenElement(314, "div");
        builder.AddAttribute(315, "class", "quotation-items");
        builder.AddAttribute(316, "role", "table");
        builder.AddAttribute(317, "aria-label", "Itens do orçamento");
        builder.AddMarkupContent(318, "<div class=\"quotation-item heading\" role=\"row\"><span>#</span><span>Código</span><span>Produto</span><span>Qtd.</span><span>Preço unit.</span><span>Desconto</span><span>Total</span><span></span></div>");
        if (Lines.Count == 0)
            builder.AddMarkupContent(319, "<div class=\"quotation-empty\">Nenhum item incluído. Pesquise um produto acima e tecle Enter para incluir.</div>");
        for (var index = 0; index < Lines.Count; index++)
        {
            var item = Lines[index];
            var number = index + 1;
            builder.OpenElement(320, "div");
            // A row is highlighted while its menu is open or while it is the line being edited.
            builder.AddAttribute(321, "class", "quotation-item " + (ItemMenu == item.Id || EditingItem?.Id == item.Id ? "selected" : ""));
            builder.AddAttribute(322, "role", "row");
            // The key is the line's Id, so Blazor keeps row identity when lines are removed.
            // AddItem gives new lines a fresh Guid and keeps the Id when a line is edited, so keys
            // stay unique.
            builder.SetKey(item.Id);
            builder.OpenElement(323, "span");
            builder.AddAttribute(324, "class", "quotation-item-number");
            builder.AddContent(325, number);
            builder.CloseElement();
            builder.AddMarkupContent(326, " ");
            builder.OpenElement(327, "span");
            builder.AddAttribute(328, "class", "quotation-ellipsis quotation-item-code");
            // The tooltip shows the EAN when the line has a barcode, and otherwise repeats the
            // code.
            builder.AddAttribute(329, "title", string.IsNullOrWhiteSpace(item.Barcode) ? item.Code : "EAN " + item.Barcode);
            builder.AddContent(330, item.Code);
            builder.CloseElement();
            builder.AddMarkupContent(331, " ");
            builder.OpenElement(332, "strong");
            builder.AddAttribute(333, "class", "quotation-ellipsis");
            builder.AddAttribute(334, "title", item.Name);
            builder.AddContent(335, item.Name);
            builder.CloseElement();
            builder.AddMarkupContent(336, " ");
            builder.OpenElement(337, "span");
            builder.AddContent(338, item.Quantity.ToString("0.###", PtBr));
            builder.AddContent(339, " ");
            builder.AddContent(340, Unit(item.Unit));
            builder.CloseElement();
            builder.AddMarkupContent(341, " ");
            builder.OpenElement(342, "span");
            builder.AddContent(343, Money(item.UnitPrice));
            builder.CloseElement();
            builder.AddMarkupContent(344, " ");
            builder.OpenElement(345, "span");
            builder.AddAttribute(346, "class", "quotation-item-discount");
            if (item.Discount > 0)
            {
                builder.OpenElement(347, "b");
                builder.AddMarkupContent(348, "− ");
                builder.AddContent(349, Money(item.Discount));
                builder.CloseElement();
                builder.OpenElement(350, "small");
                // The percentage is worked out against the gross recomputed from quantity and unit
                // price, not against a stored value.
                builder.AddContent(351, Percent(item.Discount, Gross(item)));
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(352, "<small>—</small>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(353, " ");
            builder.OpenElement(354, "b");
            builder.AddContent(355, Money(item.Total));
            builder.CloseElement();
            builder.AddMarkupContent(356, " ");
            builder.OpenElement(357, "div");
            builder.AddAttribute(358, "class", "quotation-actions");
            builder.OpenElement(359, "button");
            builder.AddAttribute(360, "type", "button");
            builder.AddAttribute(361, "class", "quotation-menu-toggle");
            builder.AddAttribute(362, "aria-label", "Ações do item " + number);
            builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Clicking the same toggle twice closes the menu. Clicking another row's toggle
                // moves the menu to that row.
                ItemMenu = ItemMenu == item.Id ? null : item.Id;
            }));
            // Without this, the click would bubble to the section's CloseOverlays and close the
            // menu it just opened.
            builder.AddEventStopPropagationAttribute(364, "onclick", true);
            builder.AddMarkupContent(365, "•••");
            builder.CloseElement();
            if (ItemMenu == item.Id)
            {
                builder.OpenElement(366, "div");
                // With more than three rows, the menus of the last two rows open upward. With five
                // rows, that is indexes 3 and 4.
                builder.AddAttribute(367, "class", "quotation-menu " + (Lines.Count > 3 && index >= Lines.Count - 2 ? "up" : ""));
                builder.AddAttribute(368, "role", "menu");
                builder.AddEventStopPropagationAttribute(369, "onclick", true);
                builder.OpenElement(370, "button");
                builder.AddAttribute(371, "type", "button");
                builder.AddAttribute(372, "role", "menuitem");
                // Both menu actions capture item from this pass of the loop. EditItem loads it
                // into the entry row, and Remove takes it out of Lines.
                builder.AddAttribute(373, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => EditItem(item)));
                builder.AddMarkupContent(374, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 20h4L19 9l-4-4L4 16z\"></path></svg>Editar item");
                builder.CloseElement();
                builder.OpenElement(375, "button");
                builder.AddAttribute(376, "type", "button");
                builder.AddAttribute(377, "role", "menuitem");
                builder.AddAttribute(378, "class", "danger");
                builder.AddAttribute(379, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(item)));
                builder.AddMarkupContent(380, "<svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><path d=\"M4 7h16M10 11v6M14 11v6M6 7l1 13h10l1-13M9 7V4h6v3\"></path></svg>Remover");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Rodapé: observações e totais
        builder.AddMarkupContent(381, " ");
        builder.OpenElement(382, "div");
        builder.AddAttribute(383, "class", "quotation-bottom");
        builder.OpenElement(384, "section");
        builder.AddAttribute(385, "class", "quotation-card quotation-notes");
        builder.OpenElement(386, "label");
        builder.AddAttribute(387, "class", "quotation-field");
        builder.AddMarkupContent(388, "<span>Observações <small>(saem impressas no orçamento)</small></span>");
        builder.OpenElement(389, "textarea");
        builder.AddAttribute(390, "placeholder", "Condições de pagamento, prazo de entrega, garantia…");
        builder.AddAttribute(391, "value", BindConverter.FormatValue(Notes));
        // The notes are bound on change and saved as typed.
        builder.AddAttribute(392, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Notes = value, Notes));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(393, " ");
        builder.OpenElement(394, "section");
        builder.AddAttribute(395, "class", "quotation-card quotation-totals");
        builder.AddAttribute(396, "aria-label", "Totais do orçamento");
        builder.OpenElement(397, "div");
        builder.AddAttribute(398, "class", "quotation-total-line");
        builder.AddMarkupContent(399, "<span>Total dos produtos</span>");
        builder.OpenElement(400, "b");
        // GrossItems is quantity times unit price for every line before any discount, so the next
        // two lines reconcile: gross minus item discounts equals the subtotal.
        builder.AddContent(401, Money(GrossItems));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(402, " ");
        builder.OpenElement(403, "div");
        builder.AddAttribute(404, "class", "quotation-total-line discount");
        builder.AddMarkupContent(405, "<span>Descontos nos itens</span>");
        builder.OpenElement(406, "b");
        builder.AddContent(407, ItemDiscounts > 0 ? "− " + Money(ItemDiscounts) : Money(0));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(408, " ");
        builder.OpenElement(409, "div");
        builder.AddAttribute(410, "class", "quotation-total-line strong");
        builder.AddMarkupContent(411, "<span>Subtotal</span>");
        builder.OpenElement(412, "b");
        builder.AddContent(413, Money(Subtotal));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(414, " ");
        builder.OpenElement(415, "div");
        // The "surcharge" class lets the block be styled differently while the surcharge tab is
        // active.
        builder.AddAttribute(416, "class", "quotation-general-discount " + (AdjustTab == "surcharge" ? "surcharge" : ""));
        builder.OpenElement(417, "span");
        builder.AddAttribute(418, "class", "quotation-adjust-tabs");
        builder.AddAttribute(419, "role", "tablist");
        builder.AddAttribute(420, "aria-label", "Ajuste do orçamento");
        builder.OpenElement(421, "button");
        builder.AddAttribute(422, "type", "button");
        builder.AddAttribute(423, "role", "tab");
        builder.AddAttribute(424, "aria-selected", AdjustTab == "discount");
        builder.AddAttribute(425, "class", AdjustTab == "discount" ? "active" : "");
        builder.AddAttribute(426, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AdjustTab = "discount"; }));
        builder.AddAttribute(427, "title", "Desconto no orçamento");
        builder.AddMarkupContent(428, "<span>Desc.</span>");
        // The dot on each tab marks a non-zero adjustment even while the other tab is showing,
        // because both apply to the total.
        if (GeneralDiscount > 0)
            builder.AddMarkupContent(429, "<i aria-hidden=\"true\"></i>");
        builder.CloseElement();
        builder.AddMarkupContent(430, " ");
        builder.OpenElement(431, "button");
        builder.AddAttribute(432, "type", "button");
        builder.AddAttribute(433, "role", "tab");
        builder.AddAttribute(434, "aria-selected", AdjustTab == "surcharge");
        builder.AddAttribute(435, "class", AdjustTab == "surcharge" ? "active" : "");
        builder.AddAttribute(436, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AdjustTab = "surcharge"; }));
        builder.AddAttribute(437, "title", "Acréscimo no orçamento");
        builder.AddMarkupContent(438, "<span>Acrésc.</span>");
        if (Surcharge > 0)
            builder.AddMarkupContent(439, "<i aria-hidden=\"true\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // Only one input is shown, but GeneralDiscount and Surcharge are both always counted in
        // Total, whichever tab is active.
        if (AdjustTab == "surcharge")
        {
            builder.OpenElement(440, "div");
            builder.AddAttribute(441, "class", "quotation-discount-input");
            builder.OpenElement(442, "span");
            builder.AddAttribute(443, "class", "quotation-segment");
            builder.AddAttribute(444, "role", "group");
            builder.AddAttribute(445, "aria-label", "Tipo do acréscimo do orçamento");
            builder.OpenElement(446, "button");
            builder.AddAttribute(447, "type", "button");
            builder.AddAttribute(448, "class", SurchargeMode == "value" ? "active" : "");
            builder.AddAttribute(449, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSurchargeMode("value")));
            builder.AddContent(450, "R$");
            builder.CloseElement();
            builder.OpenElement(451, "button");
            builder.AddAttribute(452, "type", "button");
            builder.AddAttribute(453, "class", SurchargeMode == "percent" ? "active" : "");
            builder.AddAttribute(454, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSurchargeMode("percent")));
            builder.AddContent(455, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(456, " ");
            builder.OpenElement(457, "input");
            builder.AddAttribute(458, "type", "number");
            builder.AddAttribute(459, "min", "0");
            builder.AddAttribute(460, "step", "0.01");
            builder.AddAttribute(461, "aria-label", "Valor do acréscimo do orçamento");
            builder.AddAttribute(462, "value", BindConverter.FormatValue(SurchargeInput, CultureInfo.InvariantCulture));
            builder.AddAttribute(463, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => SurchargeInput = value, SurchargeInput, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(464, " ");
            builder.OpenElement(465, "b");
            builder.AddContent(466, Surcharge > 0 ? "+ " + Money(Surcharge) : Money(0));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(467, "div");
            builder.AddAttribute(468, "class", "quotation-discount-input");
            builder.OpenElement(469, "span");
            builder.AddAttribute(470, "class", "quotation-segment");
            builder.AddAttribute(471, "role", "group");
            builder.AddAttribute(472, "aria-label", "Tipo do desconto do orçamento");
            builder.OpenElement(473, "button");
            builder.AddAttribute(474, "type", "button");
            builder.AddAttribute(475, "class", GeneralDiscountMode == "value" ? "active" : "");
            builder.AddAttribute(476, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGeneralDiscountMode("value")));
            builder.AddContent(477, "R$");
            builder.CloseElement();
            builder.OpenElement(478, "button");
            builder.AddAttribute(479, "type", "button");
            builder.AddAttribute(480, "class", GeneralDiscountMode == "percent" ? "active" : "");
            builder.AddAttribute(481, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGeneralDiscountMode("percent")));
            builder.AddContent(482, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(483, " ");
            builder.OpenElement(484, "input");
            builder.AddAttribute(485, "type", "number");
            builder.AddAttribute(486, "min", "0");
            builder.AddAttribute(487, "step", "0.01");
            builder.AddAttribute(488, "aria-label", "Valor do desconto do orçamento");
            builder.AddAttribute(489, "value", BindConverter.FormatValue(GeneralDiscountInput, CultureInfo.InvariantCulture));
            builder.AddAttribute(490, "oninput", EventCallback.Factory.CreateBinder(this, (decimal value) => GeneralDiscountInput = value, GeneralDiscountInput, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(491, " ");
            builder.OpenElement(492, "b");
            builder.AddContent(493, GeneralDiscount > 0 ? "− " + Money(GeneralDiscount) : Money(0));
            builder.CloseElement();
        }
        // The note appears when either adjustment is non-zero and explains each one as a share of
        // the subtotal.
        if (GeneralDiscount > 0 || Surcharge > 0)
        {
            builder.OpenElement(494, "small");
            builder.AddContent(495, AdjustNote);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(496, " ");
        builder.OpenElement(497, "div");
        builder.AddAttribute(498, "class", "quotation-summary-total");
        builder.AddMarkupContent(499, "<span>Total do orçamento</span>");
        builder.OpenElement(500, "b");
        builder.AddContent(501, Money(Total));
        builder.CloseElement();
        builder.CloseElement();
        // This shows only when item discounts plus the quotation discount are positive. The
        // percentage is taken against the gross product total, not the subtotal.
        if (TotalDiscount > 0)
        {
            builder.OpenElement(502, "small");
            builder.AddAttribute(503, "class", "quotation-total-note");
            builder.AddContent(504, "Economia total para o cliente: ");
            builder.AddContent(505, Money(TotalDiscount));
            builder.AddContent(506, " (");
            builder.AddContent(507, Percent(TotalDiscount, GrossItems));
            builder.AddContent(508, ")");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// For a new quotation this is the current time, re-read at every render, so the header clock
    /// follows the moment of rendering.
    /// </summary>
    private DateTime Issued => Source?.CreatedAt ?? DateTime.Now;
    /// <summary>
    /// Whole days between the dates, ignoring time of day: issued on the 10th and valid until the
    /// 17th gives 7.
    /// </summary>
    private int ValidDays => (int)(ValidUntil.Date - Issued.Date).TotalDays;

    /// <summary>
    /// A null Source and Draft share the same style. Any status not listed, Open included, falls
    /// into the "open" branch. StatusLabel uses the same branches and should be kept in step with
    /// this.
    /// </summary>
    private string StatusClass => Source?.Status switch
    {
        null or QuotationStatus.Draft => "draft",
        QuotationStatus.Sent => "sent",
        QuotationStatus.Approved => "approved",
        _ => "open"
    };

    private string StatusLabel => Source?.Status switch
    {
        null or QuotationStatus.Draft => "Rascunho",
        QuotationStatus.Sent => "Enviado",
        QuotationStatus.Approved => "Aprovado",
        _ => "Em aberto"
    };

    // Preço que vale para o item que está sendo lançado: o editado, ou o vindo do cadastro (modificável)
    private decimal EntryPrice => UnitPrice > 0 ? UnitPrice : SelectedProduct?.Price ?? 0;
    /// <summary>
    /// Gross is rounded to cents away from zero: 3 × 1.335 = 4.005 becomes 4.01.
    /// </summary>
    private decimal EntryGross => Round(Quantity * EntryPrice);
    /// <summary>
    /// In percent mode the discount is taken from EntryGross. For example, 10% of 4.01 is 0.401,
    /// which rounds to 0.40.
    /// </summary>
    private decimal EntryDiscount => DiscountAmount(ItemDiscountMode, ItemDiscountInput, EntryGross);
    /// <summary>
    /// The displayed total never drops below zero. AddItem rejects a discount larger than gross
    /// rather than relying on this clamp.
    /// </summary>
    private decimal EntryTotal => Math.Max(0, EntryGross - EntryDiscount);

    /// <summary>
    /// The gross is recomputed from each line's quantity and price. Item discounts and the subtotal
    /// add up the Discount and Total stored on each line.
    /// </summary>
    private decimal GrossItems => Lines.Sum(Gross);
    private decimal ItemDiscounts => Lines.Sum(i => i.Discount);
    private decimal Subtotal => Lines.Sum(i => i.Total);
    /// <summary>
    /// Discount and surcharge are both worked out on the same Subtotal, so a percentage surcharge
    /// is not charged on the amount left after the discount. With a subtotal of 1000, 10% discount
    /// and 5% surcharge, the total is 1000 − 100 + 50 = 950.
    /// </summary>
    private decimal GeneralDiscount => DiscountAmount(GeneralDiscountMode, GeneralDiscountInput, Subtotal);
    private decimal Surcharge => DiscountAmount(SurchargeMode, SurchargeInput, Subtotal);

    /// <summary>
    /// In percent mode the note repeats the typed percentage. In value mode it derives one: R$ 50
    /// on a subtotal of 1000 reads "desconto 5% do subtotal". Blank parts are dropped before
    /// joining.
    /// </summary>
    private string AdjustNote => string.Join(" · ", new[]
    {
        GeneralDiscount > 0 ? "desconto " + (GeneralDiscountMode == "percent"
            ? GeneralDiscountInput.ToString("0.##", PtBr) + "%"
            : Percent(GeneralDiscount, Subtotal)) + " do subtotal" : "",
        Surcharge > 0 ? "acréscimo " + (SurchargeMode == "percent"
            ? SurchargeInput.ToString("0.##", PtBr) + "%"
            : Percent(Surcharge, Subtotal)) + " do subtotal" : ""
    }.Where(x => x.Length > 0));

    /// <summary>
    /// Converts the current surcharge instead of reusing the number: R$ 50 on a subtotal of 1000
    /// becomes 5 when switched to percent. The amount is read before the mode changes, because
    /// Surcharge depends on SurchargeMode.
    /// </summary>
    private void SetSurchargeMode(string mode)
    {
        if (mode == SurchargeMode) return;
        var value = Surcharge;
        SurchargeMode = mode;
        SurchargeInput = mode == "percent" ? PercentValue(value, Subtotal) : value;
    }

    /// <summary>
    /// The total is clamped at zero. Save also rejects a discount larger than the subtotal.
    /// </summary>
    private decimal Total => Math.Max(0, Subtotal - GeneralDiscount + Surcharge);
    /// <summary>
    /// Only up to the subtotal of the quotation discount counts as savings, so the figure cannot
    /// exceed what the items are worth.
    /// </summary>
    private decimal TotalDiscount => ItemDiscounts + Math.Min(GeneralDiscount, Subtotal);

    /// <summary>
    /// Blazor calls this on the first render and again whenever the parent passes parameters. The
    /// customer check runs on every call, while the copy from Source runs only the first time.
    /// </summary>
    protected override void OnParametersSet()
    {
        // O cadastro rápido voltou: a tela mãe trouxe o cliente recém-cadastrado para todos os campos
        if (Loaded && CustomerResultVersion != SeenCustomerVersion)
        {
            // The version is recorded before the customer is applied, so a later call with the
            // same version leaves the fields alone even if CustomerResult is null.
            SeenCustomerVersion = CustomerResultVersion;
            if (CustomerResult != null) ApplyCustomer(CustomerResult);
        }
        if (Loaded) return;
        Loaded = true;
        // On the first call the current version counts as already seen, so a result the parent
        // still holds from an earlier screen is not applied to this quotation.
        SeenCustomerVersion = CustomerResultVersion;

        if (Source == null)
        {
            // Orçamento novo ninguém seleciona manualmente se só existe um vendedor no cadastro
            if (Sellers.Count == 1) SellerId = Sellers[0].Id;
            return;
        }

        // Edita o orçamento salvo: tudo volta exatamente como foi salvo
        CustomerSearch = Source.CustomerName;
        Phone = Source.CustomerPhone;
        Email = Source.CustomerEmail;
        // The stored DateOnly becomes midnight of that day. A quotation without a date gets seven
        // days from today.
        ValidUntil = Source.ValidUntil?.ToDateTime(TimeOnly.MinValue) ?? DateTime.Today.AddDays(7);
        SellerId = Source.SellerId ?? 0;
        Notes = Source.Notes;
        // Save stores the discount and surcharge as amounts in reais. Both modes start as "value",
        // so reloading them into the inputs gives back the same amounts.
        GeneralDiscountInput = Source.Discount;
        SurchargeInput = Source.Surcharge;
        // The surcharge tab opens first only when the quotation has a surcharge and no discount.
        if (Source.Surcharge > 0 && Source.Discount <= 0) AdjustTab = "surcharge";
        Lines.AddRange(Source.Items);
        // The customer is matched by RemoteId first, then by document. If neither matches, only
        // the name is restored into the search box, and Save(true) will ask for a customer to be
        // selected.
        SelectedCustomer = Customers.FirstOrDefault(c => Source.CustomerId is > 0 && c.RemoteId == Source.CustomerId)
            ?? Customers.FirstOrDefault(c => !string.IsNullOrWhiteSpace(Source.CustomerDocument) && c.Document == Source.CustomerDocument);
    }

    /// <summary>
    /// Each flag is cleared before the await, so a later render does not repeat the focus call. Any
    /// exception thrown by FocusAsync is caught and discarded.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool first)
    {
        if (FocusQuantity)
        {
            FocusQuantity = false;
            try { await QuantityRef.FocusAsync(); } catch { }
        }

        if (FocusProduct)
        {
            FocusProduct = false;
            try { await ProductRef.FocusAsync(); } catch { }
        }
    }

    /// <summary>
    /// Invoked by the section's click handler. Regions that stop propagation never reach it.
    /// </summary>
    private void CloseOverlays()
    {
        ItemMenu = null;
        CustomerListOpen = false;
        ProductListOpen = false;
    }

    /// <summary>
    /// Shows at most 10 matches and highlights the first. Once the text no longer equals the
    /// selected customer's name, the selection is dropped, so changing the name unlinks the
    /// customer.
    /// </summary>
    private void CustomerTyped()
    {
        CustomerResults = QuotationSearch.Customers(Customers, CustomerSearch, 10);
        CustomerIndex = CustomerResults.Count > 0 ? 0 : -1;
        CustomerListOpen = true;
        if (SelectedCustomer != null && CustomerSearch != SelectedCustomer.Name) SelectedCustomer = null;
    }

    /// <summary>
    /// Keys do nothing unless the list is open and has results. Enter picks the highlighted row
    /// only when the index is valid.
    /// </summary>
    private void CustomerKey(KeyboardEventArgs e)
    {
        if (!CustomerListOpen || CustomerResults.Count == 0) return;
        if (e.Key == "ArrowDown") CustomerIndex = ProductConsultation.MoveSelection(CustomerIndex, 1, CustomerResults.Count);
        else if (e.Key == "ArrowUp") CustomerIndex = ProductConsultation.MoveSelection(CustomerIndex, -1, CustomerResults.Count);
        else if (e.Key is "Enter" or "NumpadEnter" && CustomerIndex >= 0) PickCustomer(CustomerResults[CustomerIndex]);
        else if (e.Key == "Escape") CustomerListOpen = false;
    }

    private void PickCustomer(CustomerData c)
    {
        // ApplyCustomer fills the fields; closing the list here is what separates a user pick from
        // a registration result.
        ApplyCustomer(c);
        CustomerListOpen = false;
    }

    /// <summary>
    /// Shared by picking from the list and by the registration result. It overwrites phone and
    /// e-mail with the customer's data. A blocked customer is still selected, and only the error
    /// message signals the block.
    /// </summary>
    private void ApplyCustomer(CustomerData c)
    {
        SelectedCustomer = c;
        CustomerSearch = c.Name;
        Phone = QuotationSearch.FormatPhone(c.Phone);
        Email = c.Email;
        Error = c.Blocked ? "Cliente bloqueado para venda na retaguarda." : "";
    }

    /// <summary>
    /// Leaves Error as it is, so a "blocked customer" message stays on screen until something else
    /// replaces or clears it.
    /// </summary>
    private void ClearCustomer()
    {
        SelectedCustomer = null;
        CustomerSearch = "";
        Phone = "";
        Email = "";
        CustomerResults = Array.Empty<CustomerData>();
    }

    /// <summary>
    /// The parent decides what happens next. A result comes back through the CustomerResult and
    /// CustomerResultVersion parameters.
    /// </summary>
    private Task RegisterCustomer() => OnRegisterCustomer.InvokeAsync(SelectedCustomer);

    /// <summary>
    /// Shows up to 12 matches with the first highlighted. During an edit the results are computed
    /// but the list stays closed.
    /// </summary>
    private void ProductTyped()
    {
        // Novo texto desfaz o produto escolhido: a escolha tem que existir na base, não ser um rótulo arbitrário
        SelectedProduct = null;
        ProductResults = QuotationSearch.Products(Products, ProductSearch, 12);
        ProductIndex = ProductResults.Count > 0 ? 0 : -1;
        ProductListOpen = EditingItem == null;
    }

    /// <summary>
    /// The order of checks matters. The two Enter rules below apply only while the list is closed;
    /// with the list open, Enter falls through to picking the highlighted row.
    /// </summary>
    private void ProductKey(KeyboardEventArgs e)
    {
        // Enter: com produto já no rótulo (ou em edição), pula para a quantidade. Numpad conta como Enter
        if (e.Key is "Enter" or "NumpadEnter" && (SelectedProduct != null || EditingItem != null) && !ProductListOpen)
        {
            FocusQuantity = true;
            return;
        }

        // Enter direto no campo com texto digitado ainda sem produto: inclui o que está escrito (código de barras)
        if (e.Key is "Enter" or "NumpadEnter" && !ProductListOpen)
        {
            AddItem();
            return;
        }

        if (!ProductListOpen || ProductResults.Count == 0) return;
        if (e.Key == "ArrowDown") ProductIndex = ProductConsultation.MoveSelection(ProductIndex, 1, ProductResults.Count);
        else if (e.Key == "ArrowUp") ProductIndex = ProductConsultation.MoveSelection(ProductIndex, -1, ProductResults.Count);
        else if (e.Key is "Enter" or "NumpadEnter" && ProductIndex >= 0) PickProduct(ProductResults[ProductIndex]);
        else if (e.Key == "Escape") ProductListOpen = false;
    }

    /// <summary>
    /// The product's price is copied into UnitPrice so it can be overridden, and focus moves to the
    /// quantity box.
    /// </summary>
    private void PickProduct(Product p)
    {
        SelectedProduct = p;
        ProductSearch = p.Name;
        ProductListOpen = false;
        UnitPrice = p.Price;
        Error = "";
        FocusQuantity = true;
    }

    private void ClearProduct()
    {
        SelectedProduct = null;
        ProductSearch = "";
        UnitPrice = 0;
        ProductResults = Array.Empty<Product>();
        FocusProduct = true;
    }

    /// <summary>
    /// Shared by the quantity, price and discount boxes.
    /// </summary>
    private void EntryKey(KeyboardEventArgs e)
    {
        if (e.Key is "Enter" or "NumpadEnter") AddItem();
    }

    /// <summary>
    /// Keeps the same discount when switching modes. With a gross of 200, R$ 30 becomes 15 in
    /// percent mode, and 15% becomes 30 when switched back. The amount is read before
    /// ItemDiscountMode changes.
    /// </summary>
    private void SetItemDiscountMode(string mode)
    {
        if (mode == ItemDiscountMode) return;
        var value = EntryDiscount;
        ItemDiscountMode = mode;
        ItemDiscountInput = mode == "percent" ? PercentValue(value, EntryGross) : value;
    }

    /// <summary>
    /// Same conversion as SetItemDiscountMode, against the subtotal. For example, R$ 100 on 1000
    /// becomes 10%.
    /// </summary>
    private void SetGeneralDiscountMode(string mode)
    {
        if (mode == GeneralDiscountMode) return;
        var value = GeneralDiscount;
        GeneralDiscountMode = mode;
        GeneralDiscountInput = mode == "percent" ? PercentValue(value, Subtotal) : value;
    }

    /// <summary>
    /// Finds the product first: the selected one, or while adding, an exact code or EAN match for
    /// the typed text. While editing with no product picked, product stays null and the line keeps
    /// its product. Checks then run in order: product, quantity, price, discount range, discount
    /// not above gross.
    /// </summary>
    private void AddItem()
    {
        var product = SelectedProduct ?? (EditingItem == null ? ResolveProduct() : null);
        if (product == null && EditingItem == null)
        {
            Error = "Selecione um produto na lista.";
            // The list reopens only when there is text, so the user can choose among the matches.
            ProductListOpen = ProductSearch.Trim().Length > 0;
            return;
        }
        if (Quantity <= 0)
        {
            Error = "Informe uma quantidade maior que zero.";
            FocusQuantity = true;
            return;
        }
        var price = EntryPrice;
        if (price <= 0)
        {
            Error = "Informe o preço unitário do item.";
            return;
        }
        // Rejects negative discounts in either mode, and percentages above 100. In value mode the
        // upper limit is the gross check below.
        if (ItemDiscountInput < 0 || (ItemDiscountMode == "percent" && ItemDiscountInput > 100))
        {
            Error = "O desconto em % deve ficar entre 0 e 100.";
            return;
        }

        var gross = EntryGross;
        var discount = EntryDiscount;
        // A percentage of 100 or less can never exceed gross, so this mainly catches value mode: a
        // discount of R$ 250 on an item worth 200 is refused.
        if (discount > gross)
        {
            Error = $"O desconto do item ({Money(discount)}) não pode ser maior que o valor do item ({Money(gross)}).";
            return;
        }
        var total = gross - discount;
        var editing = EditingItem;
        if (editing != null)
        {
            // If a product was picked during the edit, a new line is built from it with the old Id
            // kept. Otherwise the with expression keeps the line's product data and changes only
            // quantity, price, discount and total.
            var updated = product != null
                ? new QuotationItem(editing.Id, product.Id, "", Code(product), product.Ean, product.Name, product.Unit,
                    Quantity, price, discount, total)
                : editing with { Quantity = Quantity, UnitPrice = price, Discount = discount, Total = total };
            // The line is replaced at its position by matching Id. If no line has that Id, the
            // updated line is appended.
            var legacyIndex = Lines.FindIndex(i => i.Id == editing.Id);
            if (legacyIndex >= 0) Lines[legacyIndex] = updated; else Lines.Add(updated);
        }
        else
            Lines.Add(new QuotationItem(Guid.NewGuid().ToString(), product!.Id, "", Code(product), product.Ean, product.Name, product.Unit, Quantity, price, discount, total));
        // The entry row is cleared after a successful add so the next product can be entered, and
        // focus returns to the product box.
        ResetEntry();
        Error = "";
        FocusProduct = true;
    }

    /// <summary>
    /// Loads a line into the entry row. The discount comes back as an amount in value mode because
    /// lines store reais. SelectedProduct is cleared, so EntryPrice uses the line's stored
    /// UnitPrice.
    /// </summary>
    private void EditItem(QuotationItem item)
    {
        ItemMenu = null;
        EditingItem = item;
        SelectedProduct = null;
        ProductSearch = item.Name;
        ProductListOpen = false;
        Quantity = item.Quantity;
        UnitPrice = item.UnitPrice;
        ItemDiscountMode = "value";
        ItemDiscountInput = item.Discount;
        Error = "";
        FocusQuantity = true;
    }

    /// <summary>
    /// Leaves Lines unchanged; only the entry row goes back to adding a new item.
    /// </summary>
    private void CancelEdit()
    {
        ResetEntry();
        FocusProduct = true;
    }

    /// <summary>
    /// Does not touch Error or the open flags of the lists. Callers clear or set those themselves.
    /// </summary>
    private void ResetEntry()
    {
        EditingItem = null;
        SelectedProduct = null;
        ProductSearch = "";
        ProductResults = Array.Empty<Product>();
        Quantity = 1;
        UnitPrice = 0;
        ItemDiscountInput = 0;
        ItemDiscountMode = "value";
    }

    /// <summary>
    /// Asks for at most two matches and accepts the first only when its normalized EAN or code
    /// equals the normalized search text. Partial name matches return null, so AddItem asks for a
    /// pick from the list.
    /// </summary>
    private Product? ResolveProduct()
    {
        var exact = QuotationSearch.Products(Products, ProductSearch, 2);
        return exact.Count > 0 && (QuotationSearch.Normalize(exact[0].Ean) == QuotationSearch.Normalize(ProductSearch)
            || QuotationSearch.Normalize(Code(exact[0])) == QuotationSearch.Normalize(ProductSearch)) ? exact[0] : null;
    }

    /// <summary>
    /// Draft and open saves both need a seller, a valid adjustment, a date from today onward and no
    /// edit in progress. Only an open save also needs a customer and at least one item. Each failed
    /// check sets Error and stops.
    /// </summary>
    private async Task Save(bool open)
    {
        var customer = SelectedCustomer;
        if (open && customer == null) { Error = "Selecione um cliente na lista ou cadastre um novo."; return; }
        if (open && Lines.Count == 0) { Error = "Inclua ao menos um item."; return; }
        if (SellerId == 0) { Error = "Selecione o vendedor."; return; }
        if (GeneralDiscountInput < 0 || (GeneralDiscountMode == "percent" && GeneralDiscountInput > 100))
        {
            Error = "O desconto do orçamento em % deve ficar entre 0 e 100."; return;
        }
        // Compares the computed amount in reais, so a R$ 1200 discount on a subtotal of 1000 is
        // refused in value mode.
        if (GeneralDiscount > Subtotal)
        {
            Error = $"O desconto do orçamento ({Money(GeneralDiscount)}) não pode ser maior que o subtotal ({Money(Subtotal)})."; return;
        }
        // Switches to the surcharge tab so the offending field is visible next to the message.
        if (SurchargeInput < 0) { AdjustTab = "surcharge"; Error = "O acréscimo não pode ser negativo."; return; }
        // Applies to drafts as well, so a reopened quotation whose date has passed needs a new
        // date before it can be saved.
        if (ValidUntil.Date < DateTime.Today) { Error = "A validade não pode ser anterior a hoje."; return; }
        if (EditingItem != null) { Error = "Conclua ou cancele a edição do item antes de salvar."; return; }

        // A SellerId that is not in Sellers counts as no seller.
        var seller = Sellers.FirstOrDefault(s => s.Id == SellerId);
        if (seller == null) { Error = "Selecione o vendedor."; return; }
        // An existing quotation keeps its Id, Number and Revision. A new one gets a Guid and
        // number 0. CustomerId is set only for a customer with a positive RemoteId. With no
        // customer picked, the trimmed search text is stored as the name with an empty document.
        var quotation = new Quotation(Source?.Id ?? Guid.NewGuid().ToString(), Source?.Number ?? 0, BranchId,
            open ? QuotationStatus.Open : QuotationStatus.Draft, Source?.Revision ?? 0,
            customer is { RemoteId: > 0 } ? customer.RemoteId : null,
            customer?.Name ?? CustomerSearch.Trim(), customer?.Document ?? "",
            Phone.Trim(), Email.Trim(),
            SellerId, seller.Name, OperatorId, OperatorName, TerminalId, DateOnly.FromDateTime(ValidUntil), Notes,
            Subtotal, GeneralDiscount, Total, Lines.ToArray(), Surcharge: Surcharge);
        // Awaits the parent's handler. The editor's state is left as it is afterwards; closing or
        // reloading the screen is up to the parent.
        await OnSave.InvokeAsync(quotation);
    }

    /// <summary>
    /// Takes the line out of Lines and closes its menu. If it was the line being edited, the entry
    /// row is cleared so AddItem cannot target a removed line.
    /// </summary>
    private void Remove(QuotationItem i)
    {
        Lines.Remove(i);
        ItemMenu = null;
        if (EditingItem?.Id == i.Id) ResetEntry();
    }

    /// <summary>
    /// Two decimals, with midpoints rounded away from zero: 2.345 becomes 2.35 and −2.345 becomes
    /// −2.35.
    /// </summary>
    private static decimal Round(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Used wherever a line's gross is needed, matching how EntryGross was computed when the line
    /// was added.
    /// </summary>
    private static decimal Gross(QuotationItem i) => Round(i.Quantity * i.UnitPrice);

    // Desconto interpreta a entrada de duas formas: em reais ("value") ou em percentual ("percent") sobre a base
    private static decimal DiscountAmount(string mode, decimal input, decimal baseValue)
        => input <= 0 ? 0 : mode == "percent" ? Round(baseValue * input / 100m) : Round(input);

    /// <summary>
    /// Returns the part as a percentage of the whole, rounded to two decimals: 30 of 200 gives
    /// 15.00. A whole of zero or less gives 0 instead of dividing.
    /// </summary>
    private static decimal PercentValue(decimal part, decimal whole)
        => whole <= 0 ? 0 : Math.Round(part * 100m / whole, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Formats with up to two decimals in pt-BR, so 12.5 shows as "12,5%".
    /// </summary>
    private static string Percent(decimal part, decimal whole) => PercentValue(part, whole).ToString("0.##", PtBr) + "%";
    /// <summary>
    /// Uses the pt-BR currency format, for example "R$ 1.234,50".
    /// </summary>
    private static string Money(decimal v) => v.ToString("C", PtBr);
    /// <summary>
    /// Blank units are shown as "UN".
    /// </summary>
    private static string Unit(string unit) => string.IsNullOrWhiteSpace(unit) ? "UN" : unit;
    /// <summary>
    /// Uses the product's internal code when there is one, otherwise its numeric Id. New lines
    /// store this same value as their code.
    /// </summary>
    private static string Code(Product p) => string.IsNullOrWhiteSpace(p.EffectiveFiscal.InternalCode) ? p.Id.ToString() : p.EffectiveFiscal.InternalCode;
    /// <summary>
    /// Used for display fields so that blank values show an em dash instead of nothing.
    /// </summary>
    private static string Text(string v) => string.IsNullOrWhiteSpace(v) ? "—" : v.Trim();

    /// <summary>
    /// Takes the first letters of the first and last words: "alpha beta gamma" gives "AG", a single
    /// word gives one letter, and a blank name gives "?".
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? "?" : (parts[0][..1] + (parts.Length > 1 ? parts[^1][..1] : "")).ToUpperInvariant();
    }

    /// <summary>
    /// Joins the formatted document, phone and e-mail with " · ", leaving out blank ones so no
    /// separators are doubled.
    /// </summary>
    private static string CustomerLine(CustomerData c) => string.Join(" · ", new[]
    {
        QuotationSearch.FormatDocument(c.Document), QuotationSearch.FormatPhone(c.Phone), c.Email
    }.Where(v => !string.IsNullOrWhiteSpace(v)));

    /// <summary>
    /// Street and number are joined with a comma first, then combined with complement and district
    /// using " · ". Blank parts are dropped at both steps.
    /// </summary>
    private static string Address(CustomerData c)
    {
        var street = string.Join(", ", new[] { c.Street, c.Number }.Where(v => !string.IsNullOrWhiteSpace(v)));
        return string.Join(" · ", new[] { street, c.Complement, c.District }.Where(v => !string.IsNullOrWhiteSpace(v)));
    }
}
