/*
 * Holds the sale-screen logic of the Main component: it freezes the cart, payments and context
 * into a SaleSnapshot, drives an on-screen keyboard, and normalizes and validates customer data.
 * Keyboard input goes through KeyboardTargetField, which OpenKeyboard sets and which
 * GetKeyboardValue and SetKeyboardValue use to pick the search text, the consult text or one
 * Customer field. NormalizeCustomer is meant to run before ValidateCustomer, because validation
 * checks lengths on trimmed values and digit-only documents. ResetCurrentSale clears the per-sale
 * state that CaptureSale reads. The remaining static helpers parse, format and check digits for
 * keypad amounts, money, CPF and CNPJ values.
 */
using System.Globalization;
using System.Net.Mail;
using Microsoft.JSInterop;
using FenviBex.Fiscal;
using FenviBex.Hardware;
using FenviBex.Models;
using FenviBex.Tables;

namespace FenviBex.Components;

public partial class Main
{
    /// <summary>
    /// Builds the snapshot from the component's current state; payments come from
    /// CurrentSalePayments, and the totals come from Total, DiscountAmount and the cart lines.
    /// </summary>
    private SaleSnapshot CaptureSale(string method, decimal received, int? paymentMethodId, DocumentSequence document)
    {
        var payments = CurrentSalePayments(method, received, paymentMethodId);
        // Only payments whose FiscalCode is "01" go into CashReceived, while change is computed
        // over all payments and clamped at zero; for example, 30 under "01" plus 20 under another
        // code against a Total of 45 gives CashReceived 30 and Change 5.
        var fiscalReceived = payments.Where(x => x.FiscalCode == "01").Sum(x => x.Amount);
        var change = Math.Max(0, payments.Sum(x => x.Amount) - Total);
        // DeliveryOrderNumber uses a non-empty ExternalNumber, else Number as text, else "". The
        // service-charge base is only set in table context. RequestNfe needs both the flag and a
        // company customer. CreditDueDate is only kept when a credit method is configured and used
        // in the payments.
        return new SaleSnapshot
        {
            Origin = TableSaleContext == SaleContextKind.Table ? "table" : "counter",
            DeliveryChannel = DeliverySettling?.Source ?? "",
            DeliveryOrderNumber = DeliverySettling?.ExternalNumber is { Length: > 0 } ext ? ext : DeliverySettling?.Number.ToString() ?? "",
            TableAttendanceId = SelectedTableAttendance?.Id ?? "",
            TableClosingId = CurrentTableClosing?.ClosingId ?? "",
            QuotationId = CurrentQuotation?.Id ?? "",
            SellerId = CurrentQuotation?.SellerId,
            SellerName = CurrentQuotation?.SellerName ?? "",
            ServiceChargePercentage = SelectedTableAttendance?.ServiceCharge.Percentage ?? 0,
            ServiceChargeBase = TableSaleContext == SaleContextKind.Table ? SaleMoney.Total(Subtotal, DiscountAmount) : 0,
            ServiceChargeAmount = CurrentTableCharge,
            SurchargeAmount = QuotationSurcharge,
            SaleNumber = SaleNumber,
            DocumentType = document.Key,
            RequestNfe = SaleRequestNfe && FiscalDocumentSelectionPolicy.IsCompanyCustomer(SaleCustomer),
            DocumentName = document.Name,
            DocumentModel = document.Model,
            Series = document.Series,
            TerminalNumber = Settings.TerminalNumber,
            CashSessionId = CurrentCashSession.Id,
            OperatorId = CurrentUser.Id,
            Operator = CurrentUser.Name,
            Payments = payments,
            CreditDueDate = CreditSaleMethodId is int creditId && payments.Any(x => x.MethodId == creditId) ? CreditSaleDueDate : "",
            Note = SaleNote.Trim(),
            Date = DateTime.Now,
            PaymentMethod = method,
            Items = Cart.Select(i => new SaleSnapshotItem
            {
                Name = i.Product.Name,
                ProductId = i.Product.Id,
                Fiscal = i.Product.EffectiveFiscal,
                FiscalJson = i.Product.EffectiveFiscal.ToJson(),
                Ean = i.Product.Ean,
                Quantity = i.Quantity,
                UnitPrice = i.Product.Price,
                Total = i.GrossTotal,
                ItemDiscount = i.ComboDiscount,
                ComboProductId = i.ComboProductId,
                ComboInstanceId = i.ComboInstanceId,
                ComboName = i.ComboName,
                Complements = i.Complements.Select(item => new SaleItemComplementSnapshot(item.ProductId, item.Name, item.Price, item.Cost)).ToList(),
                Inputs = i.Inputs.Select(item => new SaleItemInputConsumption(item.ProductId, item.Name, item.Unit, item.Quantity, item.Cost)).ToList(),
                ExchangeCodes = ExchangeCoupon.Enabled(Settings.Receipt) ? ExchangeCoupon.CodesFor(i.Quantity) : []
            }).ToList(),
            Customer = SaleCustomer?.Clone(),
            Subtotal = Cart.Sum(i => i.GrossTotal),
            Discount = DiscountAmount + Cart.Sum(i => i.ComboDiscount),
            Total = Total,
            CashReceived = fiscalReceived,
            Change = change
        };
    }

    /// <summary>
    /// Delegates the receipt text entirely to FiscalReceiptFormatter, passing null as its third
    /// argument.
    /// </summary>
    private string BuildReceipt(SaleSnapshot sale) => FiscalReceiptFormatter.Build(Settings, sale, null);

    /// <summary>
    /// Cuts or pads the label to 24 characters and right-aligns the pt-BR amount in 12, so
    /// ("Total", 1234.5) gives "Total" plus 19 spaces, then "    1.234,50". An amount longer than
    /// 12 characters widens the line.
    /// </summary>
    private static string ReceiptMoneyLine(string label, decimal value) =>
        $"{(label.Length > 24 ? label[..24] : label).PadRight(24)}{value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR")).PadLeft(12)}";

    // ─── Teclado ──────────────────────────────────────────────
    private void OpenKeyboardSearch() => OpenKeyboard(KeyboardTarget.Search);
    private void OpenKeyboardConsult() => OpenKeyboard(KeyboardTarget.Consult);
    private void OpenKeyboardCustomerDoc() => OpenKeyboard(KeyboardTarget.CustomerDoc);
    private void OpenKeyboardCustomerName() => OpenKeyboard(KeyboardTarget.CustomerName);
    private void OpenKeyboardCustomerPhone() => OpenKeyboard(KeyboardTarget.CustomerPhone);
    private void OpenKeyboardCustomerIe() => OpenKeyboard(KeyboardTarget.CustomerIe);
    private void OpenKeyboardCustomerCep() => OpenKeyboard(KeyboardTarget.CustomerCep);
    private void OpenKeyboardCustomerStreet() => OpenKeyboard(KeyboardTarget.CustomerStreet);
    private void OpenKeyboardCustomerNumber() => OpenKeyboard(KeyboardTarget.CustomerNumber);
    private void OpenKeyboardCustomerDistrict() => OpenKeyboard(KeyboardTarget.CustomerDistrict);
    private void OpenKeyboardCustomerCity() => OpenKeyboard(KeyboardTarget.CustomerCity);
    private void OpenKeyboardCustomerComplement() => OpenKeyboard(KeyboardTarget.CustomerComplement);

    /// <summary>
    /// Only records which field the keys edit; every later key press reads and writes through that
    /// target.
    /// </summary>
    private void OpenKeyboard(KeyboardTarget target)
    {
        KeyboardTargetField = target;
        KeyboardOpen = true;
    }

    /// <summary>
    /// Focus goes back to the search box only when neither the customer panel nor the consult panel
    /// is open, so closing the keyboard does not pull focus away from those panels.
    /// </summary>
    private async Task CloseKeyboard()
    {
        KeyboardOpen = false;
        if (!CustomerOpen && !ConsultOpen)
            await FocusSearch();
    }

    /// <summary>
    /// In numeric mode, keys that do not start with a digit are dropped. key[0] assumes the key
    /// string is never empty.
    /// </summary>
    private void KeyboardKey(string key)
    {
        var value = GetKeyboardValue();
        if (KeyboardNumeric && !char.IsDigit(key[0]))
            return;
        SetKeyboardValue(value + key);
    }

    /// <summary>
    /// Space is ignored in numeric mode. Backspace drops the last character, and Clear empties the
    /// current target.
    /// </summary>
    private void KeyboardSpace() { if (!KeyboardNumeric) SetKeyboardValue(GetKeyboardValue() + " "); }
    private void KeyboardBackspace() => SetKeyboardValue(Backspace(GetKeyboardValue()));
    private void KeyboardClear() => SetKeyboardValue("");

    /// <summary>
    /// Enter submits the search for the search target, re-renders for the consult target, and
    /// closes the keyboard for any customer field.
    /// </summary>
    private async Task KeyboardEnter()
    {
        if (KeyboardTargetField == KeyboardTarget.Search) await SubmitProductSearch();
        else if (KeyboardTargetField == KeyboardTarget.Consult) await InvokeAsync(StateHasChanged);
        else KeyboardOpen = false;
    }

    /// <summary>
    /// Targets not listed read as "", so typing into them starts from an empty value.
    /// </summary>
    private string GetKeyboardValue() => KeyboardTargetField switch
    {
        KeyboardTarget.Search => SearchText,
        KeyboardTarget.Consult => ConsultText,
        KeyboardTarget.CustomerDoc => Customer.Document,
        KeyboardTarget.CustomerName => Customer.Name,
        KeyboardTarget.CustomerPhone => Customer.Phone,
        KeyboardTarget.CustomerIe => Customer.Ie,
        KeyboardTarget.CustomerCep => Customer.Cep,
        KeyboardTarget.CustomerStreet => Customer.Street,
        KeyboardTarget.CustomerNumber => Customer.Number,
        KeyboardTarget.CustomerDistrict => Customer.District,
        KeyboardTarget.CustomerCity => Customer.City,
        KeyboardTarget.CustomerComplement => Customer.Complement,
        _ => ""
    };

    private void SetKeyboardValue(string value)
    {
        switch (KeyboardTargetField)
        {
            // Changing the search text resets paging, so results are shown from the first page
            // again.
            case KeyboardTarget.Search: SearchText = value; CurrentPage = 1; break;
            case KeyboardTarget.Consult: ConsultText = value; break;
            case KeyboardTarget.CustomerDoc: Customer.Document = value; break;
            case KeyboardTarget.CustomerName: Customer.Name = value; break;
            case KeyboardTarget.CustomerPhone: Customer.Phone = value; break;
            case KeyboardTarget.CustomerIe: Customer.Ie = value; break;
            case KeyboardTarget.CustomerCep: Customer.Cep = value; break;
            case KeyboardTarget.CustomerStreet: Customer.Street = value; break;
            case KeyboardTarget.CustomerNumber: Customer.Number = value; break;
            case KeyboardTarget.CustomerDistrict: Customer.District = value; break;
            case KeyboardTarget.CustomerCity: Customer.City = value; break;
            case KeyboardTarget.CustomerComplement: Customer.Complement = value; break;
        }
    }

    /// <summary>
    /// A CPF document is reduced to digits; any other type goes through CleanCnpj, which keeps up
    /// to 14 uppercase letters and digits.
    /// </summary>
    private void NormalizeCustomer()
    {
        Customer.Document = Customer.Type == "cpf" ? OnlyDigits(Customer.Document) : CleanCnpj(Customer.Document);
        Customer.Name = Customer.Name.Trim();
        Customer.TradeName = Customer.TradeName.Trim();
        Customer.Phone = Customer.Phone.Trim();
        Customer.Email = Customer.Email.Trim();
        Customer.Ie = Customer.Ie.Trim().ToUpperInvariant();
        // A CNPJ customer keeps the state registration only when IndIEDest is "1"; any other value
        // blanks it.
        if (Customer.Type == "cnpj" && Customer.IndIEDest != "1") Customer.Ie = "";
        Customer.Cep = Customer.Cep.Trim();
        Customer.Street = Customer.Street.Trim();
        Customer.Number = Customer.Number.Trim();
        Customer.District = Customer.District.Trim();
        Customer.City = Customer.City.Trim();
        Customer.Uf = Customer.Uf.Trim().ToUpperInvariant();
        Customer.CityCode = OnlyDigits(Customer.CityCode);
        Customer.Complement = Customer.Complement.Trim();
    }

    /// <summary>
    /// Returns the first failing rule's message, or "" when valid, so the check order decides which
    /// message the user sees. Any type other than "cpf" takes the CNPJ path.
    /// </summary>
    private static string ValidateCustomer(CustomerData c, bool nfceRecipientOnly = false)
    {
        if (c.Type == "cpf")
        {
            // For CPF the document is optional, but if one is typed it must pass the check-digit
            // test.
            if (c.Document.Length > 0 && !IsValidCpf(c.Document)) return "CPF inválido. Informe os 11 dígitos ou deixe em branco.";
            if (c.Name.Length < 2) return "Informe o nome completo.";
            var phone = OnlyDigits(c.Phone);
            // The phone is counted in digits only: "(11) 98765-4321" has 11 and passes, while
            // "8765-4321" has 8 and fails.
            if (phone.Length is < 10 or > 11) return "Informe um celular válido com DDD.";
            // Address fields are optional as a group: filling any one of them, even the
            // complement, makes the CPF address rules below apply. These rules do not ask for a
            // city code.
            if (HasCustomerAddress(c))
            {
                if (OnlyDigits(c.Cep).Length != 8) return "Nos dados adicionais, informe o CEP com 8 dígitos.";
                if (c.Street.Length < 2) return "Nos dados adicionais, informe o logradouro.";
                if (string.IsNullOrWhiteSpace(c.Number)) return "Nos dados adicionais, informe o número ou S/N.";
                if (c.District.Length < 2) return "Nos dados adicionais, informe o bairro.";
                if (c.City.Length < 2) return "Nos dados adicionais, informe o município.";
                if (string.IsNullOrWhiteSpace(c.Uf)) return "Nos dados adicionais, selecione a UF.";
            }
            return "";
        }
        if (!IsValidCnpj(c.Document)) return "CNPJ inválido. Use 12 posições alfanuméricas + 2 dígitos verificadores numéricos.";
        if (c.Name.Length < 2) return "Informe a Razão Social.";
        // For an NFC-e recipient, a valid CNPJ and a name are enough; email, state registration
        // and address are not checked.
        if (nfceRecipientOnly) return "";
        if (!string.IsNullOrWhiteSpace(c.Email) && !MailAddress.TryCreate(c.Email, out _))
            return "Informe um e-mail válido.";
        if (c.IndIEDest == "1" && string.IsNullOrWhiteSpace(c.Ie)) return "Para contribuinte do ICMS, informe a Inscrição Estadual.";
        // Unlike the CPF branch, a CNPJ address that is present must also carry a 7-digit city
        // code.
        return HasCustomerAddress(c) ? ValidateCnpjAddress(c) : "";
    }

    /// <summary>
    /// NF-e requires an address, unlike ValidateCustomer, where the address may be empty; once
    /// present, the address gets the same checks as the CNPJ address.
    /// </summary>
    private static string ValidateNfeRecipient(CustomerData c)
    {
        if (!HasCustomerAddress(c))
            return "Para emitir NF-e (modelo 55), informe o endereço fiscal completo do destinatário.";
        return ValidateCnpjAddress(c);
    }

    private static string ValidateCnpjAddress(CustomerData c)
    {
        if (OnlyDigits(c.Cep).Length != 8) return "Informe o CEP com 8 dígitos.";
        if (c.Street.Length < 2) return "Informe o logradouro.";
        if (string.IsNullOrWhiteSpace(c.Number)) return "Informe o número do endereço. Se não houver, use S/N.";
        if (c.District.Length < 2) return "Informe o bairro.";
        if (c.City.Length < 2) return "Informe o município.";
        if (string.IsNullOrWhiteSpace(c.Uf)) return "Selecione a UF.";
        return OnlyDigits(c.CityCode).Length != 7 ? "Informe o código IBGE do município com 7 dígitos." : "";
    }

    /// <summary>
    /// The complement counts toward "has an address" even though no rule validates it.
    /// </summary>
    private static bool HasCustomerAddress(CustomerData c) =>
        !string.IsNullOrWhiteSpace(c.Cep) || !string.IsNullOrWhiteSpace(c.Street) ||
        !string.IsNullOrWhiteSpace(c.Number) || !string.IsNullOrWhiteSpace(c.District) ||
        !string.IsNullOrWhiteSpace(c.City) || !string.IsNullOrWhiteSpace(c.Uf) ||
        !string.IsNullOrWhiteSpace(c.Complement);

    /// <summary>
    /// Uses two mod-11 check digits over the first 9 and then 10 digits, with weights counting down
    /// to 2. For 111.444.777-35 the first sum is 162, and 1620 % 11 = 3; the second sum is 204, and
    /// 2040 % 11 = 5.
    /// </summary>
    private static bool IsValidCpf(string value)
    {
        var cpf = OnlyDigits(value);
        // Documents made of one repeated digit, such as eleven 1s, are rejected before the check
        // digits are computed.
        if (cpf.Length != 11 || cpf.All(ch => ch == cpf[0])) return false;
        var sum = 0; for (var i = 0; i < 9; i++) sum += (cpf[i] - '0') * (10 - i);
        // A result of 10 becomes 0; otherwise the computed digit must match position 9.
        var first = sum * 10 % 11; if (first == 10) first = 0; if (first != cpf[9] - '0') return false;
        sum = 0; for (var i = 0; i < 10; i++) sum += (cpf[i] - '0') * (11 - i);
        var second = sum * 10 % 11; if (second == 10) second = 0;
        return second == cpf[10] - '0';
    }

    /// <summary>
    /// Accepts 12 uppercase letters or digits followed by 2 numeric check digits; CleanCnpj has
    /// already dropped punctuation and uppercased the input.
    /// </summary>
    private static bool IsValidCnpj(string value)
    {
        var cnpj = CleanCnpj(value);
        if (cnpj.Length != 14 || !cnpj[..12].All(ch => char.IsDigit(ch) || (ch is >= 'A' and <= 'Z')) || !cnpj[12..].All(char.IsDigit)) return false;

        // The second digit is computed over the 12 base characters plus the first digit. For
        // 11.222.333/0001-81 the sums are 102 (remainder 3, digit 8) and 120 (remainder 10, digit
        // 1).
        var first = CalcCnpjDigit(cnpj[..12], [5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]);
        var second = CalcCnpjDigit(cnpj[..12] + first, [6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2]);
        return cnpj[12..] == $"{first}{second}";
    }

    /// <summary>
    /// Each character is valued as its code minus '0', so a digit counts as itself and a letter
    /// counts as its code minus 48 (for example 'A' counts as 17). A remainder of 0 or 1 yields 0,
    /// and any other remainder yields 11 minus it.
    /// </summary>
    private static int CalcCnpjDigit(string chars, int[] weights)
    {
        var sum = 0;
        for (var i = 0; i < weights.Length; i++) sum += (chars[i] - '0') * weights[i];
        var remainder = sum % 11;
        return remainder < 2 ? 0 : 11 - remainder;
    }

    /// <summary>
    /// Kept as a thin wrapper so the component and SaleMoney share the same discount rule.
    /// </summary>
    private static decimal CalculateDiscount(decimal gross, string? mode, decimal value) => SaleMoney.Discount(gross, mode, value);

    /// <summary>
    /// Clears every piece of per-sale state that CaptureSale reads, and returns browsing to page 1
    /// of "Favoritos". The sale number advances only when incrementNumber is true.
    /// </summary>
    private void ResetCurrentSale(bool incrementNumber)
    {
        CheckoutScaleOperation.Invalidate();
        LastSaleChange = null;
        ShowcaseProductImage = "";
        ShowcaseProductName = "";
        DeliverySettling = null;
        CurrentQuotation = null;
        Cart.Clear();
        ClearCanceledCartLines();
        SaleCustomer = null;
        SaleRequestNfe = false;
        SaleNote = "";
        SaleDiscountMode = null;
        SaleDiscountValue = 0;
        NextQuantity = 1;
        SearchText = "";
        CurrentPage = 1;
        SelectedCategory = "Favoritos";
        CashDigits = "";
        if (incrementNumber) SaleNumber++;
    }

    /// <summary>
    /// Closes all overlay panels at once, including the keyboard.
    /// </summary>
    private void CloseFloatingPanels()
    {
        KeyboardOpen = false;
        QtyOpen = false;
        PaymentOpen = false;
        ConsultOpen = false;
        DiscountOpen = false;
        CustomerOpen = false;
        SuspendOpen = false;
    }

    /// <summary>
    /// Yields first, then skips focusing while another tab or any modal panel is active. Failures
    /// from the JS interop call are swallowed, so focusing never breaks the caller.
    /// </summary>
    private async Task FocusSearch(bool select = false)
    {
        await Task.Yield();
        if (WhatsAppTabActive || DeliveryTabActive || QuotationTabActive || ZeDeliveryTabActive || RetaguardaTabActive) return;
        if (QtyOpen || PaymentOpen || DiscountOpen || ConsultOpen || CustomerOpen)
            return;
        try { await JS.InvokeVoidAsync("pdv.focus", SearchRef, select); }
        catch { }
    }

    /// <summary>
    /// After the delay, the toast is cleared only if its text is unchanged, so a newer message
    /// shown during the wait is not wiped by an older call.
    /// </summary>
    private async Task ShowToast(string message, int durationMs = 1800)
    {
        ToastText = message;
        await InvokeAsync(StateHasChanged);
        await Task.Delay(durationMs);
        if (ToastText == message)
        {
            ToastText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// These sidebar actions only show placeholder toasts. Clientes, Produtos and Relatorios ask
    /// for a permission first, while Pedidos does not.
    /// </summary>
    private Task SidebarClientes() => RequestPermissionAsync("pdv.configuracoes", "Cadastro de clientes",
        () => ShowToast("Tela de clientes: próxima etapa no Codex."));

    private Task SidebarProdutos() => RequestPermissionAsync("pdv.configuracoes", "Cadastro de produtos",
        () => ShowToast("Tela de produtos: próxima etapa no Codex."));

    private Task SidebarPedidos() => ShowToast("Tela de pedidos: próxima etapa no Codex.");

    private Task SidebarRelatorios() => RequestPermissionAsync("pdv.relatorios", "Relatórios do PDV",
        () => ShowToast("Tela de relatórios: próxima etapa no Codex."));

    /// <summary>
    /// Digits are appended until the part after the comma holds decimalPlaces characters. With 2
    /// places, "12,3" plus "4" gives "12,34", a further "5" is ignored, and a lone "0" plus "7"
    /// becomes "7".
    /// </summary>
    private static void AppendDecimalInput(ref string input, string digit, int decimalPlaces)
    {
        if (!char.IsDigit(digit[0]))
            return;
        var comma = input.IndexOf(',');
        if (comma >= 0 && input.Length - comma - 1 >= decimalPlaces)
            return;
        if (input == "0" && comma < 0) input = "";
        input += digit;
    }

    /// <summary>
    /// Allows only one comma; on empty input it writes "0," so the value stays parseable.
    /// </summary>
    private static void AppendComma(ref string input)
    {
        if (input.Contains(',')) return;
        input = string.IsNullOrWhiteSpace(input) ? "0," : input + ",";
    }

    private static string Backspace(string value) => string.IsNullOrEmpty(value) ? "" : value[..^1];

    /// <summary>
    /// Swaps the comma for a dot and parses with invariant culture, so "1,5" gives 1.5. Blank or
    /// unparsable text gives 0, and negatives are clamped to 0.
    /// </summary>
    private static decimal ParseDecimal(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return 0;
        return decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? Math.Max(0, value)
            : 0;
    }

    private static string Money(decimal value) => value.ToString("C", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Falls back to the product Id when no internal code is set.
    /// </summary>
    private static string ProductCode(Product product) => string.IsNullOrWhiteSpace(product.EffectiveFiscal.InternalCode) ? product.Id.ToString() : product.EffectiveFiscal.InternalCode;
    /// <summary>
    /// Whole quantities print without decimals (2 gives "2"); fractional ones print with up to
    /// three pt-BR decimals (1.5 gives "1,5").
    /// </summary>
    private static string FormatQty(decimal value) => value % 1 == 0 ? value.ToString("0") : value.ToString("0.###", CultureInfo.GetCultureInfo("pt-BR"));
    private static string OnlyDigits(string value) => new(value.Where(char.IsDigit).ToArray());
    private static string CleanCnpj(string value) => new(value.ToUpperInvariant().Where(ch => char.IsDigit(ch) || ch is >= 'A' and <= 'Z').Take(14).ToArray());

    /// <summary>
    /// Applies the 000.000.000-00 mask only to exactly 11 digits; anything else comes back as bare
    /// digits.
    /// </summary>
    private static string FormatCpf(string value)
    {
        var digits = OnlyDigits(value);
        return digits.Length != 11 ? digits : $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}";
    }

    /// <summary>
    /// Applies the mask only at 14 characters, for example "11222333000181" becomes
    /// "11.222.333/0001-81"; shorter input comes back cleaned but unmasked.
    /// </summary>
    private static string FormatCnpj(string value)
    {
        var digits = CleanCnpj(value);
        return digits.Length != 14 ? digits : $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}";
    }

    /// <summary>
    /// Categories not listed get the generic box icon.
    /// </summary>
    private static string CategoryIcon(string category) => category switch
    {
        "Favoritos" => "⭐",
        "Bebidas" => "🥤",
        "Padaria" => "🥖",
        "Mercearia" => "🛒",
        "Frios" => "🧀",
        "Higiene" => "🧴",
        "Limpeza" => "🧽",
        _ => "📦"
    };

    /// <summary>
    /// Returns "" when the category has no department entry or no local image source.
    /// </summary>
    private string CategoryImagePath(string category) =>
        DepartmentsByName.TryGetValue(category, out var department)
            ? GetLocalImageSource(department.ImagePath) ?? ""
            : "";

    /// <summary>
    /// Compares the underlying enum values, so every target whose value is at least CustomerDoc's
    /// counts as a customer field; the order of KeyboardTarget's values therefore matters.
    /// </summary>
    private static bool IsCustomerKeyboardTarget(KeyboardTarget target) => target >= KeyboardTarget.CustomerDoc;
}
