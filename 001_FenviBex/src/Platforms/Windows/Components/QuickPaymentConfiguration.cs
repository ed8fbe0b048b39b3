/*
 * A Blazor modal dialog edits one quick-payment slot: a button label, a registered payment method
 * id, an optional function-key shortcut and a confirm-before-finish flag. When the parent shows
 * the dialog or switches it to another Position, OnParametersSet copies the Initial* parameters
 * into private fields, and the rendered inputs change only those fields. Save checks the label and
 * the method, then hands a QuickPaymentConfigurationResult to OnSave. The backdrop, the close
 * button and Cancel all invoke OnCancel. The component never changes Visible itself, so opening
 * and closing stay with the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using FenviBex.Components;
using FenviBex.Data;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenviBex.Components;

public class QuickPaymentConfiguration : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public int Position { get; set; }
    [Parameter] public string InitialLabel { get; set; } = "";
    [Parameter] public long InitialPaymentMethodId { get; set; }
    [Parameter] public string InitialShortcut { get; set; } = "";
    [Parameter] public bool InitialConfirmBeforeFinish { get; set; }
    [Parameter] public IReadOnlyList<string> BlockedShortcuts { get; set; } = Array.Empty<string>();
    [Parameter] public IReadOnlyList<QuickPaymentChoice> Methods { get; set; } = Array.Empty<QuickPaymentChoice>();
    [Parameter] public EventCallback OnCancel { get; set; }
    [Parameter] public EventCallback<QuickPaymentConfigurationResult> OnSave { get; set; }

    /// <summary>
    /// Editable working copies of the Initial* parameters. Only the reload branch in
    /// OnParametersSet resets them, so a parent re-render keeps edits that are still in progress.
    /// </summary>
    private string Label = "";
    private string Shortcut = "";
    private string Error = "";
    /// <summary>
    /// LoadedPosition records which slot was last loaded, and WasVisible records whether the dialog
    /// was shown on the previous parameter pass; together they detect an opening or a slot change.
    /// </summary>
    private int LoadedPosition;
    private bool WasVisible;
    private long PaymentMethodId;
    private bool ConfirmBeforeFinish;
    protected override void OnParametersSet()
    {
        // Reloads only when the dialog goes from hidden to visible or when the slot changes while
        // it is open. For example, false→true at Position 2 loads slot 2, a later pass at Position
        // 2 keeps the edits, and Position 3 reloads.
        if (Visible && (!WasVisible || LoadedPosition != Position))
        {
            LoadedPosition = Position;
            Label = InitialLabel;
            PaymentMethodId = InitialPaymentMethodId;
            Shortcut = InitialShortcut;
            ConfirmBeforeFinish = InitialConfirmBeforeFinish;
            Error = "";
        }

        // Updated on every pass, including hidden ones, so closing and reopening the same slot
        // loads fresh values.
        WasVisible = Visible;
    }

    /// <summary>
    /// The shortcut comes from a keydown on a read-only input, not from typed text.
    /// </summary>
    private void ShortcutKeyDown(KeyboardEventArgs args)
    {
        // Clearing is allowed because Save accepts an empty Shortcut as "no shortcut".
        if (args.Key is "Delete" or "Backspace")
        {
            Shortcut = "";
            Error = "";
            return;
        }

        // Keys that PdvShortcuts.IsFunctionKey rejects are ignored, and so is any key held with
        // Ctrl, Alt or Shift. Ctrl+F5, for example, leaves the current shortcut and error
        // unchanged.
        if (!PdvShortcuts.IsFunctionKey(args.Key) || args.CtrlKey || args.AltKey || args.ShiftKey) return;
        // The check ignores case. On a conflict the previous shortcut is kept and only the message
        // changes.
        if (BlockedShortcuts.Contains(args.Key, StringComparer.OrdinalIgnoreCase))
        {
            Error = $"O atalho {args.Key} já está em uso.";
            return;
        }

        Shortcut = args.Key;
        Error = "";
    }

    private async Task Save()
    {
        if (string.IsNullOrWhiteSpace(Label))
        {
            Error = "Informe o nome que será exibido no botão.";
            return;
        }

        // The value 0 belongs to the "Selecione..." placeholder, so an untouched select fails
        // here. An id that is not in Methods also fails.
        if (PaymentMethodId <= 0 || Methods.All(item => item.Id != PaymentMethodId))
        {
            Error = "Selecione uma forma de pagamento cadastrada.";
            return;
        }

        // The dialog is not closed here; what happens after a valid save is left to the OnSave
        // handler.
        await OnSave.InvokeAsync(new QuickPaymentConfigurationResult(Position, Label, PaymentMethodId, Shortcut, ConfirmBeforeFinish));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Renders nothing while hidden, but the private fields keep their values until the next
        // reload.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdv-quick-config-overlay");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "quick-config-title");
        // A click on the backdrop cancels the dialog.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));

        builder.OpenElement(6, "section");
        builder.AddAttribute(7, "class", "pdv-quick-config");
        // Stops clicks inside the dialog from bubbling to the overlay's cancel handler.
        builder.AddEventStopPropagationAttribute(8, "onclick", true);

        builder.OpenElement(9, "header");
        builder.OpenElement(10, "div");
        builder.OpenElement(11, "small");
        builder.AddMarkupContent(12, "PAGAMENTO RÁPIDO ");
        builder.AddContent(13, Position);
        builder.CloseElement();
        builder.OpenElement(14, "h2");
        builder.AddAttribute(15, "id", "quick-config-title");
        builder.AddContent(16, "Configurar atalho");
        builder.OpenComponent<PdvHelpButton>(17);
        builder.AddComponentParameter(18, "Topic", "pagamento-rapido");
        builder.AddComponentParameter(19, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "<p>O nome é apenas visual. A venda sempre respeitará o ID selecionado.</p>");
        builder.CloseElement();
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "class", "pdv-overlay-close");
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddMarkupContent(25, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n      ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "pdv-quick-config-fields");

        builder.OpenElement(29, "label");
        builder.AddMarkupContent(30, "<span>Nome exibido no botão</span>");
        builder.OpenElement(31, "input");
        // The 18-character limit is enforced only by the browser input; Save does not check the
        // length.
        builder.AddAttribute(32, "maxlength", "18");
        builder.AddAttribute(33, "autocomplete", "off");
        builder.AddAttribute(34, "value", BindConverter.FormatValue(Label));
        // The binder writes Label on the change event, when the input is committed, not on every
        // keystroke.
        builder.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => Label = value, Label));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "\n        ");
        builder.OpenElement(37, "label");
        builder.AddMarkupContent(38, "<span>Forma de pagamento cadastrada</span>");
        builder.OpenElement(39, "select");
        // Option values are rendered from the ids, and the binder parses the selected value back
        // into a long.
        builder.AddAttribute(40, "value", BindConverter.FormatValue(PaymentMethodId));
        builder.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (long value) => PaymentMethodId = value, PaymentMethodId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(42, "option");
        builder.AddAttribute(43, "value", "0");
        builder.AddContent(44, "Selecione...");
        builder.CloseElement();
        foreach (var choice in Methods)
        {
            builder.OpenElement(45, "option");
            builder.AddAttribute(46, "value", choice.Id);
            builder.AddContent(47, choice.Id);
            builder.AddMarkupContent(48, " — ");
            builder.AddContent(49, choice.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(50, "\n        ");
        builder.OpenElement(51, "label");
        builder.AddMarkupContent(52, "<span>Atalho do teclado (selecione o campo e pressione F3, F5 a F7 ou F11; Delete limpa)</span>");
        builder.OpenElement(53, "input");
        builder.AddAttribute(54, "readonly");
        // The input is read-only, so only ShortcutKeyDown changes the value. "Sem atalho" is shown
        // when Shortcut is empty.
        builder.AddAttribute(55, "value", Shortcut.Length > 0 ? Shortcut : "Sem atalho");
        builder.AddAttribute(56, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, ShortcutKeyDown));
        builder.AddAttribute(57, "autocomplete", "off");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(58, "\n        ");
        builder.OpenElement(59, "label");
        builder.AddAttribute(60, "class", "pdv-quick-config-check");
        builder.OpenElement(61, "input");
        builder.AddAttribute(62, "type", "checkbox");
        builder.AddAttribute(63, "checked", BindConverter.FormatValue(ConfirmBeforeFinish));
        builder.AddAttribute(64, "onchange", EventCallback.Factory.CreateBinder(this, (bool value) => ConfirmBeforeFinish = value, ConfirmBeforeFinish));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(65, "<span>Confirmar antes de finalizar <small>Pergunta se deseja finalizar nesta forma de pagamento antes de receber.</small></span>");
        builder.CloseElement();
        builder.CloseElement();

        // Error is set by a failed Save or a blocked shortcut. It is cleared by a valid key, by
        // Delete or Backspace, or by a reload.
        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(66, "p");
            builder.AddAttribute(67, "class", "pdv-quick-config-error");
            builder.AddContent(68, Error);
            builder.CloseElement();
        }

        builder.OpenElement(69, "footer");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "pdv-config-cancel");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
        builder.AddContent(74, "Cancelar");
        builder.CloseElement();
        builder.OpenElement(75, "button");
        builder.AddAttribute(76, "type", "button");
        builder.AddAttribute(77, "class", "pdv-config-save");
        // Save is async, and the created callback awaits it, so OnSave finishes within the click
        // handling.
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddMarkupContent(79, "Salvar configuração");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }
}
