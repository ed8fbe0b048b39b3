/*
 * Renders a modal customer-identification form for a CPF or CNPJ document and a name, and emits
 * nothing while Visible is false. The component keeps no state of its own. Each input shows the
 * Document or Name parameter and reports every keystroke through DocumentChanged or NameChanged,
 * so the parent must store the value and pass it back or the field falls behind. Submitting the
 * form raises OnSubmit, leaving the document field raises OnDocumentBlur, and both close buttons
 * raise OnCancel. The parent answers through Busy, Found, Company and Message, which change
 * labels, placeholder, status text and the submit button.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

public class PdvQuickCustomer : ComponentBase
{
    /// <summary>
    /// Fixed decorative card drawing and caption, inserted verbatim by AddMarkupContent, so it must
    /// stay well-formed HTML; aria-hidden keeps it out of screen-reader output.
    /// </summary>
    private const string ArtMarkup =
        "<div class=\"product-preview-photo pdv-quick-customer-art\" aria-hidden=\"true\"><svg viewBox=\"0 0 220 170\">"
        + "<rect x=\"14\" y=\"22\" width=\"192\" height=\"126\" rx=\"16\" class=\"qc-card\"></rect>\n"
        + "          <rect x=\"14\" y=\"22\" width=\"192\" height=\"30\" rx=\"16\" class=\"qc-band\"></rect>\n"
        + "          <rect x=\"14\" y=\"40\" width=\"192\" height=\"12\" class=\"qc-band\"></rect>\n"
        + "          <circle cx=\"62\" cy=\"92\" r=\"20\" class=\"qc-face\"></circle>\n"
        + "          <path d=\"M30 136c4-20 18-28 32-28s28 8 32 28\" class=\"qc-face\"></path>\n"
        + "          <rect x=\"108\" y=\"76\" width=\"78\" height=\"10\" rx=\"5\" class=\"qc-line strong\"></rect>\n"
        + "          <rect x=\"108\" y=\"96\" width=\"62\" height=\"8\" rx=\"4\" class=\"qc-line\"></rect>\n"
        + "          <rect x=\"108\" y=\"114\" width=\"70\" height=\"8\" rx=\"4\" class=\"qc-line\"></rect>\n"
        + "          <circle cx=\"182\" cy=\"134\" r=\"20\" class=\"qc-check\"></circle>\n"
        + "          <path d=\"m172 134 7 7 13-14\" class=\"qc-check-mark\"></path></svg>\n"
        + "        <strong>CPF / CNPJ na nota</strong>\n"
        + "        <small>Cliente identificado em segundos</small></div>\n      ";

    [Parameter] public bool Visible { get; set; }
    [Parameter] public string Document { get; set; } = "";
    [Parameter] public EventCallback<string> DocumentChanged { get; set; }
    [Parameter] public string Name { get; set; } = "";
    [Parameter] public EventCallback<string> NameChanged { get; set; }
    [Parameter] public bool Company { get; set; }
    [Parameter] public bool Found { get; set; }
    [Parameter] public bool Busy { get; set; }
    /// <summary>
    /// Must not be null, because rendering reads its Length to decide whether the status paragraph
    /// appears.
    /// </summary>
    [Parameter] public string Message { get; set; } = "";
    [Parameter] public bool MessageIsError { get; set; }
    [Parameter] public string SubmitLabel { get; set; } = "BUSCAR CLIENTE";
    [Parameter] public EventCallback OnSubmit { get; set; }
    [Parameter] public EventCallback OnDocumentBlur { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any element is opened removes the whole dialog, so the inputs are
        // rebuilt from the parameters when it shows again.
        if (!Visible)
            return;

        // A single callback serves both the close "×" button and the Cancel button, so they behave
        // identically.
        var cancel = EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel);

        // Sequence numbers are fixed literals grouped by tens per element; they must stay constant
        // for each source position so the renderer's diff matches elements across renders.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "product-preview-backdrop pdv-quick-customer-backdrop");
        builder.AddAttribute(2, "role", "dialog");
        builder.AddAttribute(3, "aria-modal", "true");
        builder.AddAttribute(4, "aria-labelledby", "quick-customer-title");

        builder.OpenElement(10, "form");
        builder.AddAttribute(11, "class", "product-preview-card pdv-quick-customer");
        builder.AddAttribute(12, "autocomplete", "off");
        builder.AddAttribute(13, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, OnSubmit));

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "product-preview-close");
        // The button is type "button" so clicking close does not also submit the enclosing form.
        builder.AddAttribute(22, "type", "button");
        builder.AddAttribute(23, "title", "Fechar (Esc)");
        builder.AddAttribute(24, "aria-label", "Fechar");
        builder.AddAttribute(25, "onclick", cancel);
        builder.AddMarkupContent(26, "×");
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n      ");
        builder.AddMarkupContent(28, ArtMarkup);

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "class", "product-preview-info pdv-quick-customer-info");

        builder.OpenElement(40, "span");
        builder.AddAttribute(41, "class", "product-preview-dept");
        builder.AddMarkupContent(42, "Cliente na nota · ");
        builder.AddContent(43, "F4");
        builder.CloseElement();
        builder.AddMarkupContent(44, "\n        ");

        builder.OpenElement(50, "h3");
        builder.AddAttribute(51, "id", "quick-customer-title");
        builder.AddMarkupContent(52, "Identificação simplificada");
        builder.OpenComponent<PdvHelpButton>(53);
        builder.AddComponentParameter(54, "Topic", "cliente");
        builder.AddComponentParameter(55, "Class", "is-inline");
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n        ");

        builder.OpenElement(60, "label");
        builder.AddAttribute(61, "class", "pdv-quick-customer-field");
        builder.AddMarkupContent(62, "<span>CPF / CNPJ</span>\n          ");
        builder.OpenElement(63, "input");
        builder.AddAttribute(64, "id", "quick-customer-doc");
        // The value comes from the parameter on each render, which is why DocumentInput must
        // round-trip through the parent.
        builder.AddAttribute(65, "value", Document);
        // A limit of 18 fits a fully punctuated CNPJ, for example 12.345.678/0001-90, which is
        // exactly 18 characters.
        builder.AddAttribute(66, "maxlength", "18");
        builder.AddAttribute(67, "spellcheck", "false");
        builder.AddAttribute(68, "placeholder", "Digite e tecle Enter");
        builder.AddAttribute(69, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, DocumentInput));
        // Fires when the field loses focus, letting the parent act on the document before submit.
        builder.AddAttribute(70, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, OnDocumentBlur));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n        ");

        builder.OpenElement(80, "label");
        builder.AddAttribute(81, "class", "pdv-quick-customer-field");
        builder.OpenElement(82, "span");
        // The label switches to the company-name wording when the parent marks the document as a
        // company.
        builder.AddContent(83, Company ? "Razão social" : "Nome");
        builder.CloseElement();
        builder.AddMarkupContent(84, "\n          ");
        builder.OpenElement(85, "input");
        builder.AddAttribute(86, "id", "quick-customer-name");
        builder.AddAttribute(87, "value", Name);
        builder.AddAttribute(88, "maxlength", "180");
        builder.AddAttribute(89, "spellcheck", "false");
        // The hint is cleared once a customer has been found, so only the filled-in name shows.
        builder.AddAttribute(90, "placeholder", Found ? "" : "Nome do cliente");
        builder.AddAttribute(91, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NameInput));
        builder.CloseElement();
        builder.CloseElement();

        // The paragraph is left out entirely for an empty message rather than rendered blank.
        if (Message.Length > 0)
        {
            builder.OpenElement(100, "p");
            // An error takes precedence over found. With MessageIsError false and Found true the
            // class is "pdv-quick-customer-msg found"; with both false it is the base class plus a
            // trailing space.
            builder.AddAttribute(101, "class", "pdv-quick-customer-msg " + (MessageIsError ? "error" : Found ? "found" : ""));
            builder.AddAttribute(102, "role", "status");
            builder.AddContent(103, Message);
            builder.CloseElement();
        }

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "product-preview-actions");
        builder.OpenElement(112, "button");
        builder.AddAttribute(113, "id", "quick-customer-confirm");
        builder.AddAttribute(114, "class", "product-preview-print");
        builder.AddAttribute(115, "type", "submit");
        // Passing a bool makes Blazor add the disabled attribute only when Busy is true and omit
        // it otherwise.
        builder.AddAttribute(116, "disabled", Busy);
        builder.AddContent(117, SubmitLabel);
        builder.CloseElement();
        builder.AddMarkupContent(118, "\n          ");
        builder.OpenElement(119, "button");
        builder.AddAttribute(120, "class", "pdv-quick-customer-cancel");
        builder.AddAttribute(121, "type", "button");
        builder.AddAttribute(122, "onclick", cancel);
        builder.AddContent(123, "Cancelar (Esc)");
        builder.CloseElement();
        builder.CloseElement();

        // These three closes end, in order, the info div, the form and the backdrop opened at the
        // top.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// A null event value becomes an empty string, so the parent never receives null for Document.
    /// </summary>
    private Task DocumentInput(ChangeEventArgs e)
        => DocumentChanged.InvokeAsync(e.Value?.ToString() ?? "");

    /// <summary>
    /// Uses the same null-to-empty rule as DocumentInput, so Name also never arrives as null.
    /// </summary>
    private Task NameInput(ChangeEventArgs e)
        => NameChanged.InvokeAsync(e.Value?.ToString() ?? "");
}
