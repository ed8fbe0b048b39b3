using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FenviBex.Components;

public partial class Main
{
    // Coloca o foco no campo principal da caixa recém-aberta assim que ela
    // renderiza, para o garçom já poder digitar entre uma venda e outra.
    private void RequestFocus(FocusTarget target)
    {
        PendingFocus = target;
    }

    private async Task ApplyPendingFocusAsync()
    {
        await ApplyCartItemSearchFocusAsync();

        var target = PendingFocus;
        if (target == FocusTarget.None) return;
        PendingFocus = FocusTarget.None;

        ElementReference? reference = target switch
        {
            FocusTarget.Consult when ConsultOpen => ConsultRef,
            FocusTarget.Customer when CustomerOpen => CustomerSearchRef,
            FocusTarget.Payment when PaymentOpen => PaymentRef,
            FocusTarget.Discount when DiscountOpen => DiscountRef,
            FocusTarget.Qty when QtyOpen => QtyRef,
            _ => null
        };
        if (reference is null) return;

        try { await JS.InvokeVoidAsync("pdv.focus", reference.Value, false); }
        catch (Exception) { }
    }

    // ---------------------------------------------------------------------
    // PAGAMENTO POR TECLADO
    // Setas mudam a forma de pagamento; dígitos e vírgula/ponto digitam o
    // valor na forma escolhida (ou na primeira disponível). Enter confirma
    // quando o valor cobre o total; Backspace apaga; Delete limpa.
    // ---------------------------------------------------------------------

    private static bool IsDigitKey(KeyboardEventArgs e) =>
        e.Key?.Length == 1 && char.IsAsciiDigit(e.Key[0]);

    private static bool IsCommaKey(KeyboardEventArgs e) =>
        e.Key is "," or "." or "Decimal";

    private static bool HasCommandModifier(KeyboardEventArgs e) =>
        e.CtrlKey || e.AltKey || e.MetaKey;

    private async Task PaymentKeyDown(KeyboardEventArgs e)
    {
        if (HasCommandModifier(e)) return;
        if (SaleSaving) return;

        // Setas alternam a forma de pagamento.
        switch (e.Key)
        {
            case "ArrowDown":
                MovePaymentSelection(+1);
                return;
            case "ArrowUp":
                MovePaymentSelection(-1);
                return;
            case "Enter":
                // 'Outros' em branco presume o saldo: o mesmo atalho do botão
                // de cobrir, mas sem precisar tirar a mão do teclado.
                if (PaymentEnteredTotal >= Total)
                    await ConfirmMixedPayment();
                else if (SelectedOtherMethod is not null && ParseDecimal(PaymentAmountInput) <= 0)
                    PaymentQuick(-1);
                return;
        }

        var isDigit = IsDigitKey(e);
        var isComma = IsCommaKey(e);

        if (!isDigit && !isComma
            && e.Key is not ("Backspace" or "Delete"))
            return;

        if (SelectedOtherMethod is null)
        {
            if (AvailablePaymentMethods.Count == 0) return;
            SelectOtherMethod(AvailablePaymentMethods[0]);
        }

        if (isDigit)
            PaymentDigit(e.Key);
        else if (isComma)
            PaymentComma();
        else if (e.Key == "Backspace")
            PaymentBackspace();
        else
            PaymentClear();
    }
}
