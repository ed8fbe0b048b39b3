/*
 * Renders a small "?" button that, on click, hands its Topic to PdvManual.OpenAsync. Any extra CSS
 * classes come from Class, trimmed so an empty value adds no trailing space.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

public class PdvHelpButton : ComponentBase
{
    [Parameter] public string Topic { get; set; } = "";
    [Parameter] public string Class { get; set; } = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", ("pdv-help-button " + Class).Trim());
        builder.AddAttribute(3, "title", "Ajuda");
        builder.AddAttribute(4, "aria-label", "Abrir o manual");
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PdvManual.OpenAsync(Topic)));
        // Stopping propagation keeps the click from also firing handlers on enclosing elements.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);
        builder.AddContent(7, "?");
        builder.CloseElement();
    }
}
