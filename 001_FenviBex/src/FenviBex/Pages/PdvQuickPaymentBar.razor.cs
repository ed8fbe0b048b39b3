/*
 * Renders the payment bar as a "more options" button, one button for each quick payment sorted by
 * Position, and a receipt button. Pointer and key events on a quick button are passed to the
 * parent's callbacks with that button's position. The component times nothing itself: it only
 * reports when a press starts, ends or is cancelled. HoldingPosition records which button is
 * pressed so that button renders with the "holding" class.
 */
namespace FenviBex.Components;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Data;

public class PdvPaymentBar : ComponentBase
{
    /// <summary>
    /// Position of the quick button currently pressed, or 0 when none is.
    /// </summary>
    private int HoldingPosition;

    [Parameter] public IReadOnlyList<ResolvedQuickPayment> Buttons { get; set; } = Array.Empty<ResolvedQuickPayment>();
    [Parameter] public bool SaleDisabled { get; set; }
    [Parameter] public EventCallback OnMoreOptions { get; set; }
    [Parameter] public EventCallback OnReceipt { get; set; }
    [Parameter] public EventCallback<int> OnPressStart { get; set; }
    [Parameter] public EventCallback<int> OnPressEnd { get; set; }
    [Parameter] public EventCallback<int> OnPressCancel { get; set; }
    [Parameter] public EventCallback<int> OnKeyboardActivate { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pdv-payment-bar");
        __builder.AddAttribute(2, "aria-label", "Formas rápidas de pagamento");

        __builder.OpenElement(3, "button");
        __builder.AddAttribute(4, "type", "button");
        __builder.AddAttribute(5, "class", "pdv-payment-more");
        __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnMoreOptions));
        __builder.AddMarkupContent(7, "<span>%</span>");
        __builder.AddMarkupContent(8, "<strong>Mais opções</strong>");
        __builder.CloseElement();

        // Sorting by Position sets the on-screen order whatever the order of the list. The same
        // sequence numbers are reused for each button, and no key is set, so buttons are matched
        // by order when the bar re-renders.
        foreach (ResolvedQuickPayment button in Buttons.OrderBy(item => item.Position))
        {
            __builder.OpenElement(9, "button");
            __builder.AddAttribute(10, "type", "button");
            // Conditions that don't apply leave empty parts. For example, Position 2 that is
            // available, with the sale enabled and no press, gives "pdv-quick-payment slot-2"
            // followed by spare spaces.
            __builder.AddAttribute(11, "class", $"pdv-quick-payment slot-{button.Position} {(button.IsAvailable ? "" : "needs-setup")} {(SaleDisabled ? "sale-disabled" : "")} {(HoldingPosition == button.Position ? "holding" : "")}");
            __builder.AddAttribute(12, "aria-label", QuickPaymentAria(button));
            __builder.AddAttribute(13, "title", "Segure 5s para configurar");
            // Only aria-disabled is set, not disabled, so presses still reach the callbacks when a
            // payment is unconfigured or the sale is disabled. That lets a long press reach setup.
            __builder.AddAttribute(14, "aria-disabled", !button.IsAvailable || SaleDisabled);
            // Each foreach iteration has its own button variable, so each handler reports its own
            // position.
            __builder.AddAttribute(15, "onpointerdown", EventCallback.Factory.Create<PointerEventArgs>(this, () => PointerDown(button.Position)));
            __builder.AddAttribute(16, "onpointerup", EventCallback.Factory.Create<PointerEventArgs>(this, () => PointerUp(button.Position)));
            // Moving the pointer off the button is treated the same as the browser cancelling the
            // pointer.
            __builder.AddAttribute(17, "onpointerleave", EventCallback.Factory.Create<PointerEventArgs>(this, () => PointerCancel(button.Position)));
            __builder.AddAttribute(18, "onpointercancel", EventCallback.Factory.Create<PointerEventArgs>(this, () => PointerCancel(button.Position)));
            __builder.AddAttribute(19, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs args) => KeyDown(args, button.Position)));

            __builder.OpenElement(20, "span");
            __builder.AddAttribute(21, "class", "pdv-payment-symbol");
            __builder.AddContent(22, PaymentSymbol(button.Position));
            __builder.CloseElement();
            __builder.AddMarkupContent(23, "\n      ");

            __builder.OpenElement(24, "strong");
            __builder.AddContent(25, button.Label);
            __builder.CloseElement();

            // An empty Shortcut omits the small hint element entirely.
            if (button.Shortcut.Length > 0)
            {
                __builder.OpenElement(26, "small");
                __builder.OpenElement(27, "b");
                __builder.AddContent(28, button.Shortcut);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.AddMarkupContent(29, "<i class=\"pdv-hold-progress\" aria-hidden=\"true\"></i>");
            __builder.CloseElement();
        }

        __builder.OpenElement(30, "button");
        __builder.AddAttribute(31, "type", "button");
        __builder.AddAttribute(32, "class", "pdv-payment-receipt");
        __builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnReceipt));
        // Unlike the quick buttons, the receipt button is truly disabled while the sale is
        // disabled.
        __builder.AddAttribute(34, "disabled", SaleDisabled);
        __builder.AddMarkupContent(35, "<span>✓</span>");
        __builder.OpenElement(36, "strong");
        __builder.AddContent(37, "Recebimento (");
        __builder.AddContent(38, "F8");
        __builder.AddContent(39, ")");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    }

    private async Task PointerDown(int position)
    {
        HoldingPosition = position;
        await OnPressStart.InvokeAsync(position);
    }

    private async Task PointerUp(int position)
    {
        // Clears the hold and reports the end for any position, even if another button was marked
        // as held.
        HoldingPosition = 0;
        await OnPressEnd.InvokeAsync(position);
    }

    private async Task PointerCancel(int position)
    {
        // A pointerleave also fires after a release or when passing over a button that was never
        // pressed. For example, after a release HoldingPosition is 0, so leaving button 3 reports
        // no cancel.
        if (HoldingPosition != position)
        {
            return;
        }

        HoldingPosition = 0;
        await OnPressCancel.InvokeAsync(position);
    }

    private Task KeyDown(KeyboardEventArgs args, int position)
    {
        // Enter and Space activate the button whatever its availability; the parent decides what
        // happens.
        if (args.Key is "Enter" or " ")
        {
            return OnKeyboardActivate.InvokeAsync(position);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Positions 3 and 4 share a symbol, and any other position falls back to a dot.
    /// </summary>
    private static string PaymentSymbol(int position) => position switch
    {
        1 => "▣",
        2 => "◇",
        3 => "▤",
        4 => "▤",
        _ => "●",
    };

    private static string QuickPaymentAria(ResolvedQuickPayment button)
    {
        if (!button.IsAvailable)
        {
            return $"Pagamento rápido {button.Position} sem configuração. Mantenha pressionado por cinco segundos para configurar.";
        }

        return $"Finalizar com {button.Label}. Mantenha pressionado por cinco segundos para configurar.";
    }
}
