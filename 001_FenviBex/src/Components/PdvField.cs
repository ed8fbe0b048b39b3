/*
 * Builds, in code, a labelled field for Blazor forms. A label element holds a caption span, with
 * an optional CfgIcons icon before the text, and a control span. The control span hosts the
 * caller's input, passed as ChildContent, and an optional action button. The button is rendered
 * only when ActionText is non-empty, and its click is routed to OnAction.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

public class PdvField : ComponentBase
{
    [Parameter] public string Label { get; set; } = "";
    [Parameter] public string Size { get; set; } = "";
    [Parameter] public string? Icon { get; set; }
    [Parameter] public string ActionText { get; set; } = "";
    [Parameter] public EventCallback OnAction { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// Sequence numbers are fixed literals, as Blazor's diffing expects, so the optional icon and
    /// button keep the same numbers between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        // Trim drops the trailing space when Size is empty, leaving just "pdv-field".
        builder.AddAttribute(1, "class", ("pdv-field " + Size).Trim());
        builder.OpenElement(2, "span");
        builder.AddAttribute(3, "class", "pdv-field-label");
        if (!string.IsNullOrEmpty(Icon))
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "pdv-field-icon");
            builder.AddAttribute(6, "aria-hidden", "true");
            builder.AddContent(7, CfgIcons.Get(Icon));
            builder.CloseElement();
        }
        builder.AddContent(8, Label);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "pdv-field-control");
        builder.AddContent(11, ChildContent);
        if (ActionText.Length > 0)
        {
            builder.OpenElement(12, "button");
            // type="button" keeps the click from submitting an enclosing form.
            builder.AddAttribute(13, "type", "button");
            builder.AddAttribute(14, "class", "pdv-field-action");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAction));
            builder.AddContent(16, ActionText);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }
}
