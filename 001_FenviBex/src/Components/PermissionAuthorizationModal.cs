/*
 * Renders a modal PIN dialog in which an active user who holds a given permission authorizes an
 * operation for the current operator. OnParametersSet filters and sorts the supplied users into
 * EligibleUsers. When the visibility, permission or content key changes, it also resets the entry
 * state and preselects the last successful authorizer. BuildRenderTree draws the user picker, six
 * PIN slots, a native input and an on-screen keypad from that state. The keypad, input and
 * keyboard handlers edit Pin and SelectedUserId and set FocusPending, which OnAfterRenderAsync
 * consumes to refocus the input. ConfirmAsync checks the PIN against the selected user's BCrypt
 * hash and raises OnAuthorized only on a match.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Microsoft.Maui.Controls;
using FenviBex.Models;

namespace FenviBex.Components;

public class PermissionAuthorizationModal : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public IReadOnlyList<PdvUser> Users { get; set; } = Array.Empty<PdvUser>();
    /// <summary>
    /// An empty or whitespace value makes every active user eligible; otherwise a user must also
    /// pass Can(Permission).
    /// </summary>
    [Parameter] public string Permission { get; set; } = "";
    [Parameter] public string Title { get; set; } = "Autorizar conteúdo";
    [Parameter] public string Description { get; set; } = "Confirme a operação com o PIN do usuário autorizador.";
    [Parameter] public string ContentLabel { get; set; } = "";
    [Parameter] public string OperatorName { get; set; } = "";
    [Parameter] public string SubmitLabel { get; set; } = "LIBERAR ACESSO";
    [Parameter] public bool DangerAction { get; set; }
    /// <summary>
    /// Receives the selected user only after the PIN verifies; Busy stays true until the handler's
    /// task completes.
    /// </summary>
    [Parameter] public EventCallback<PdvUser> OnAuthorized { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Readonly, so the same list instance is cleared and refilled on every parameter set rather
    /// than replaced.
    /// </summary>
    private readonly List<PdvUser> EligibleUsers = new();
    private string Pin = "";
    private string Message = "Informe o PIN do usuário autorizador.";
    private ElementReference PinRef;
    /// <summary>
    /// Holds the last "Visible|Permission|ContentLabel" key. Hiding and reopening the same dialog
    /// turns "False|x|y" into "True|x|y", so reopening always resets the PIN and message.
    /// </summary>
    private string LastRequest = "";
    /// <summary>
    /// Is 0 when no user is eligible; SelectedUser resolves this id against EligibleUsers on every
    /// access.
    /// </summary>
    private long SelectedUserId;
    private bool Error;
    private bool Busy;
    private bool UserPickerOpen;
    /// <summary>
    /// Set by handlers that want the caret back in the PIN input after they change state; cleared
    /// once the next render performs the focus.
    /// </summary>
    private bool FocusPending;
    /// <summary>
    /// Static, so it is shared by all instances in the process: whichever dialog last succeeded
    /// decides the preselected user the next time any instance resets.
    /// </summary>
    private static long LastAuthorizerId;
    /// <summary>
    /// Only 1–9 appear here; "0" is rendered separately between LIMPAR and backspace, giving a
    /// bottom row of clear, 0, delete.
    /// </summary>
    private static readonly string[] Digits = ["1", "2", "3", "4", "5", "6", "7", "8", "9"];

    private const string UserAvatarMarkup = "<span class=\"pdv-user-avatar\"><svg viewBox=\"0 0 24 24\" aria-hidden=\"true\"><circle cx=\"12\" cy=\"8\" r=\"4\"></circle><path d=\"M4.5 21a7.5 7.5 0 0 1 15 0\"></path></svg></span>";

    /// <summary>
    /// Looked up each time instead of cached, so it becomes null as soon as the selected id is no
    /// longer eligible.
    /// </summary>
    private PdvUser? SelectedUser => EligibleUsers.FirstOrDefault(x => x.Id == SelectedUserId);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Hidden dialogs render nothing, but all field state is kept until OnParametersSet sees a
        // new key.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pdv-permission-backdrop");
        // Keydown is attached to the backdrop, so keys bubbling from any focused child, including
        // the PIN input, reach HandleKeyDown. Enter submits and Escape cancels even while typing.
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "pdv-access-card pdv-access-glass pdv-authorization-card");
        builder.AddAttribute(5, "role", "alertdialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "permission-title");

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "class", "pdv-authorization-close");
        builder.AddAttribute(10, "type", "button");
        builder.AddAttribute(11, "title", "Fechar");
        builder.AddAttribute(12, "aria-label", "Fechar");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddMarkupContent(14, "×");
        builder.CloseElement();

        builder.AddMarkupContent(15, "\n      ");
        builder.AddMarkupContent(16, "<div class=\"pdv-access-brand\"><img src=\"images/JalbeBex-Plus-transparente_branco.png\" alt=\"PDVControl Plus\"></div>\n      ");

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "pdv-authorization-heading");
        builder.AddMarkupContent(19, "<span>LIBERAÇÃO DE ACESSO</span>");
        builder.OpenElement(20, "h2");
        builder.AddAttribute(21, "id", "permission-title");
        builder.AddContent(22, Title);
        builder.OpenComponent<PdvHelpButton>(23);
        builder.AddComponentParameter(24, "Topic", "autorizacao");
        builder.AddComponentParameter(25, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(26, "p");
        builder.AddContent(27, Description);
        builder.CloseElement();
        builder.CloseElement();

        // Without an eligible user, the picker, PIN, keypad and submit button are replaced by an
        // empty-state notice; the footer is still rendered.
        if (EligibleUsers.Count > 0)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "pdv-login-user");
            builder.AddMarkupContent(30, "<span>Usuário autorizador</span>");

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "pdv-user-picker " + (UserPickerOpen ? "open" : ""));

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "pdv-user-picker-trigger");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "aria-haspopup", "listbox");
            builder.AddAttribute(37, "aria-expanded", UserPickerOpen);
            builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleUserPicker));
            builder.AddMarkupContent(39, UserAvatarMarkup);
            builder.OpenElement(40, "span");
            builder.AddAttribute(41, "class", "pdv-user-picker-copy");
            builder.OpenElement(42, "strong");
            builder.AddContent(43, SelectedUser?.Name ?? "Selecione um operador");
            builder.CloseElement();
            builder.OpenElement(44, "small");
            builder.AddContent(45, SelectedUser?.Username ?? "Toque para escolher");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "<span class=\"pdv-user-picker-chevron\" aria-hidden=\"true\">⌄</span>");
            builder.CloseElement();

            if (UserPickerOpen)
            {
                builder.OpenElement(47, "div");
                builder.AddAttribute(48, "class", "pdv-user-picker-list");
                builder.AddAttribute(49, "role", "listbox");
                foreach (var user in EligibleUsers)
                {
                    var isSelected = user.Id == SelectedUserId;
                    builder.OpenElement(50, "button");
                    builder.AddAttribute(51, "class", "pdv-user-picker-option " + (isSelected ? "selected" : ""));
                    builder.AddAttribute(52, "type", "button");
                    builder.AddAttribute(53, "role", "option");
                    builder.AddAttribute(54, "aria-selected", isSelected);
                    // Each foreach iteration has its own user variable, so every option button
                    // selects its own user rather than the last one in the loop.
                    builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUser(user.Id)));
                    builder.AddMarkupContent(56, UserAvatarMarkup);
                    builder.OpenElement(57, "span");
                    builder.AddAttribute(58, "class", "pdv-user-picker-copy");
                    builder.OpenElement(59, "strong");
                    builder.AddContent(60, user.Name);
                    builder.CloseElement();
                    builder.OpenElement(61, "small");
                    builder.AddContent(62, user.Username);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (isSelected)
                        builder.AddMarkupContent(63, "<span class=\"pdv-user-picker-check\" aria-hidden=\"true\">✓</span>");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(64, "\n        ");
            builder.OpenElement(65, "label");
            builder.AddAttribute(66, "class", "pdv-login-pin");
            builder.AddContent(67, "PIN");
            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "pdv-pin-slots");
            // The slots are purely visual: a slot is filled when its index is below Pin.Length, so
            // Pin "123" fills slots 0–2 and leaves 3–5 empty.
            foreach (var slot in Enumerable.Range(0, 6))
            {
                var filled = slot < Pin.Length;
                builder.OpenElement(70, "span");
                builder.AddAttribute(71, "class", "pdv-pin-slot " + (filled ? "filled" : ""));
                builder.AddContent(72, filled ? "•" : "");
                builder.CloseElement();
            }
            // This input is the real entry field behind the slots. Binding value to Pin makes
            // keypad edits appear in it and replaces raw typed text with the value PinInput
            // filtered.
            builder.OpenElement(73, "input");
            builder.AddAttribute(74, "class", "pdv-pin-native");
            builder.AddAttribute(75, "aria-label", "PIN do usuário autorizador");
            builder.AddAttribute(76, "type", "password");
            builder.AddAttribute(77, "inputmode", "numeric");
            builder.AddAttribute(78, "pattern", "[0-9]*");
            builder.AddAttribute(79, "maxlength", "6");
            builder.AddAttribute(80, "autocomplete", "off");
            builder.AddAttribute(81, "value", Pin);
            builder.AddAttribute(82, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, PinInput));
            // This captured reference is the one FocusPinAsync hands to the JS focus call.
            builder.AddElementReferenceCapture(83, reference => PinRef = reference);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(84, "\n        ");
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "pdv-login-message " + (Error ? "error" : ""));
            builder.AddContent(87, Message);
            builder.CloseElement();

            builder.AddMarkupContent(88, "\n        ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "pdv-login-keypad pdv-permission-keypad");
            foreach (var digit in Digits)
            {
                builder.OpenElement(91, "button");
                builder.AddAttribute(92, "type", "button");
                builder.AddAttribute(93, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Digit(digit)));
                builder.AddContent(94, digit);
                builder.CloseElement();
            }
            builder.OpenElement(95, "button");
            builder.AddAttribute(96, "class", "soft");
            builder.AddAttribute(97, "type", "button");
            builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Clear));
            builder.AddContent(99, "LIMPAR");
            builder.CloseElement();
            builder.OpenElement(100, "button");
            builder.AddAttribute(101, "type", "button");
            builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Digit("0")));
            builder.AddContent(103, "0");
            builder.CloseElement();
            builder.OpenElement(104, "button");
            builder.AddAttribute(105, "class", "soft");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Backspace));
            builder.AddAttribute(108, "aria-label", "Apagar");
            builder.AddMarkupContent(109, "⌫");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(110, "\n        ");
            builder.OpenElement(111, "button");
            builder.AddAttribute(112, "class", "pdv-login-submit " + (DangerAction ? "danger" : ""));
            builder.AddAttribute(113, "type", "button");
            // Disabled while validating or with no PIN; ConfirmAsync repeats both checks because
            // Enter reaches it without this button.
            builder.AddAttribute(114, "disabled", Busy || Pin.Length == 0);
            builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAsync));
            builder.AddContent(116, Busy ? "VALIDANDO…" : "✓  " + SubmitLabel);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(117, "<div class=\"pdv-login-empty\"><strong>Nenhum autorizador disponível</strong><p>Sincronize um usuário ativo que possua esta permissão.</p></div>");
        }

        builder.OpenElement(118, "footer");
        builder.OpenElement(119, "span");
        builder.AddContent(120, ContentLabel);
        builder.CloseElement();
        builder.OpenElement(121, "small");
        builder.AddContent(122, "Operador atual: ");
        builder.AddContent(123, OperatorName);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        var requestKey = $"{Visible}|{Permission}|{ContentLabel}";
        EligibleUsers.Clear();
        // Rebuilt on every parameter set, even when the key is unchanged, so changes to Users or
        // to user permissions show up immediately; ordering is by Name.
        EligibleUsers.AddRange(Users
            .Where(x => x.Active && (string.IsNullOrWhiteSpace(Permission) || x.Can(Permission)))
            .OrderBy(x => x.Name));

        // Entry state resets only when the key changes. A parent re-render with the same key keeps
        // the digits already typed.
        if (requestKey != LastRequest)
        {
            LastRequest = requestKey;
            Pin = "";
            Error = false;
            Busy = false;
            UserPickerOpen = false;
            Message = "Informe o PIN do usuário autorizador.";
            // Prefers the last successful authorizer if they are still eligible, then the first
            // user by name, then 0 when the list is empty.
            SelectedUserId = EligibleUsers.Any(x => x.Id == LastAuthorizerId)
                ? LastAuthorizerId
                : EligibleUsers.FirstOrDefault()?.Id ?? 0;
            // Focus is requested only when the dialog is shown, since the input does not exist
            // while hidden.
            FocusPending = Visible;
        }
        else if (!EligibleUsers.Any(x => x.Id == SelectedUserId))
        {
            SelectedUserId = EligibleUsers.FirstOrDefault()?.Id ?? 0;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Requires eligible users because the PIN input, and therefore PinRef, exists only in that
        // branch.
        if (Visible && FocusPending && EligibleUsers.Count > 0)
        {
            FocusPending = false;
            await FocusPinAsync();
        }
    }

    private async Task FocusPinAsync()
    {
        // Any exception from the interop call is swallowed, so a failed focus does not break the
        // render cycle.
        try { await JS.InvokeVoidAsync("pdv.focus", PinRef, false); }
        catch (Exception) { }
    }

    private void PinInput(ChangeEventArgs e)
    {
        // Keeps digits only, then the first six. For example, "12a34567" yields the digits
        // 1234567, which are cut to "123456". Null input becomes an empty PIN.
        Pin = new string((e.Value?.ToString() ?? "").Where(char.IsDigit).Take(6).ToArray());
        Error = false;
    }
    /// <summary>
    /// Digits beyond the sixth are dropped. Error is cleared but Message keeps its last text until
    /// Clear or the next confirm.
    /// </summary>
    private void Digit(string value) { if (Pin.Length < 6) Pin += value; Error = false; FocusPending = true; }
    /// <summary>
    /// Pin[..^1] drops the last character; an empty PIN is left as is.
    /// </summary>
    private void Backspace() { if (Pin.Length > 0) Pin = Pin[..^1]; Error = false; FocusPending = true; }
    private void Clear() { Pin = ""; Error = false; Message = "Informe o PIN do usuário autorizador."; FocusPending = true; }
    private void ToggleUserPicker() => UserPickerOpen = !UserPickerOpen;

    /// <summary>
    /// Changing the authorizer discards the typed PIN, so digits meant for one user are never
    /// checked against another user's hash.
    /// </summary>
    private void SelectUser(long userId)
    {
        SelectedUserId = userId;
        UserPickerOpen = false;
        Pin = "";
        Error = false;
        FocusPending = true;
    }

    /// <summary>
    /// Any other key is ignored. The arrow keys move the selection even while the picker list is
    /// closed.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key is "Escape") await CancelAsync();
        else if (e.Key is "Enter") await ConfirmAsync();
        else if (e.Key is "ArrowUp") MoveUser(-1);
        else if (e.Key is "ArrowDown") MoveUser(1);
    }

    private void MoveUser(int step)
    {
        if (Busy || EligibleUsers.Count == 0) return;
        var current = EligibleUsers.FindIndex(x => x.Id == SelectedUserId);
        // An unknown current index jumps to the first user; otherwise the index is clamped. With 3
        // users and current 2, step +1 clamps to 2, so nothing changes and the PIN is kept.
        var next = current < 0 ? 0 : Math.Clamp(current + step, 0, EligibleUsers.Count - 1);
        if (current != next) SelectUser(EligibleUsers[next].Id);
    }

    private async Task CancelAsync()
    {
        // Cancelling is ignored while a PIN is being validated, so the dialog cannot be dismissed
        // mid-authorization.
        if (Busy) return;
        await OnCancel.InvokeAsync();
    }

    private async Task ConfirmAsync()
    {
        // Guards against a second submit from a double click or Enter while an authorization is in
        // progress.
        if (Busy) return;
        var user = SelectedUser;
        if (user is null || Pin.Length == 0)
        {
            Error = true;
            Message = "Selecione o autorizador e informe o PIN.";
            FocusPending = true;
            return;
        }
        Busy = true;
        var valid = false;
        // A stored hash whose salt cannot be parsed counts as a wrong PIN instead of raising an
        // error; other exceptions are not caught here.
        try { valid = BCrypt.Net.BCrypt.Verify(Pin, user.PinHash); }
        catch (BCrypt.Net.SaltParseException) { valid = false; }
        if (!valid)
        {
            // A failed attempt clears the PIN and requests focus, so the next attempt starts from
            // an empty field.
            Pin = "";
            Error = true;
            Message = "PIN incorreto. Acesso não autorizado.";
            Busy = false;
            FocusPending = true;
            return;
        }
        // Recorded before the callback runs, so any instance's next reset preselects this user.
        LastAuthorizerId = user.Id;
        await OnAuthorized.InvokeAsync(user);
        // Cleared only after the callback's task finishes, which keeps every control guarded by
        // Busy inactive while the parent handles the authorization.
        Busy = false;
    }
}
