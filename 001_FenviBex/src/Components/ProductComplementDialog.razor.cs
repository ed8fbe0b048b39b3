/*
 * Renders a modal where the user picks complements for a product, card by card, across one or more
 * choice groups, each bounded by Min and Max. Selected is a single set of option ids shared by all
 * groups. CountIn derives each group's count from that set, Missing totals the unmet minimums, and
 * Toggle enforces each group's Max. A lone default group is shown as one flat grid with a
 * select-all link. Confirm passes a copy of the ids to OnConfirm and Cancel signals OnCancel; both
 * empty the set, which otherwise survives re-renders and hiding.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenviBex.Models;

namespace FenviBex.Components;

public class ProductComplementDialog : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public Product? Product { get; set; }
    [Parameter] public IReadOnlyList<ComplementChoiceGroup> Groups { get; set; } = Array.Empty<ComplementChoiceGroup>();
    /// <summary>
    /// Optional; when it is null or returns a blank string, the card shows the product's Icon
    /// instead.
    /// </summary>
    [Parameter] public Func<Product, string?>? ImageSource { get; set; }
    /// <summary>
    /// Receives the chosen option ids from every group as one flat array, without saying which
    /// group each came from.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyCollection<int>> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>
    /// Ids from all groups live in one set, so an id present in two groups' options counts toward
    /// both groups.
    /// </summary>
    private HashSet<int> Selected { get; } = [];
    /// <summary>
    /// True only with exactly one group that IsDefault; it switches rendering to the headerless
    /// grid and enables the select-all link.
    /// </summary>
    private bool OnlyDefault => Groups.Count == 1 && Groups[0].IsDefault;
    private int CountIn(ComplementChoiceGroup group) => group.Options.Count(option => Selected.Contains(option.Id));

    /// <summary>
    /// Each group's shortfall below Min is clamped at 0, so extra picks in one group cannot offset
    /// another. E.g. a group with Min 2 and 1 chosen plus a group with Min 1 and none chosen gives
    /// 2.
    /// </summary>
    private int Missing => Groups.Sum(group => Math.Max(0, group.Min - CountIn(group)));

    /// <summary>
    /// E.g. Min 3 with 1 chosen gives "Faltam 2", Min 2 with 1 chosen gives "Falta 1", and reaching
    /// Min gives "OK".
    /// </summary>
    private static string MissingText(ComplementChoiceGroup group, int count)
        => count < group.Min
            ? (group.Min - count == 1 ? "Falta 1" : "Faltam " + (group.Min - count))
            : "OK";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Only Visible gates rendering; a null Product just leaves the title empty.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop complement-dialog-backdrop");
        builder.AddAttribute(2, "role", "presentation");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "complement-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "complement-title");

        builder.OpenElement(8, "header");
        builder.OpenElement(9, "div");
        builder.AddMarkupContent(10, "<small>PERSONALIZE O ITEM</small>");
        builder.OpenElement(11, "h2");
        builder.AddAttribute(12, "id", "complement-title");
        builder.AddContent(13, Product?.Name);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "type", "button");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create(this, Cancel));
        builder.AddMarkupContent(17, "×");
        builder.CloseElement();
        builder.CloseElement();

        // A lone default group shows its cards directly, without name, rule or badge.
        if (OnlyDefault)
        {
            var group = Groups[0];
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "complement-card-grid");
            foreach (var option in group.Options)
                builder.AddContent(20, Card(group, option));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "complement-dialog-groups");
            foreach (var group in Groups)
            {
                var count = CountIn(group);
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "complement-dialog-group");

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "combo-dialog-group-head complement-group-head");
                builder.OpenElement(27, "strong");
                builder.AddContent(28, group.Name);
                builder.AddContent(29, " ");
                builder.OpenElement(30, "small");
                builder.AddContent(31, group.Rule);
                builder.CloseElement();
                builder.CloseElement();
                // Required groups show their shortfall, and optional non-default ones show their
                // count against Max, e.g. "1 de 3". Default groups in a multi-group list get no
                // badge.
                if (group.Required)
                {
                    builder.OpenElement(32, "span");
                    builder.AddAttribute(33, "class", count >= group.Min ? "complete" : "");
                    builder.AddContent(34, MissingText(group, count));
                    builder.CloseElement();
                }
                else if (!group.IsDefault)
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "complete");
                    builder.AddContent(37, count);
                    builder.AddContent(38, " de ");
                    builder.AddContent(39, group.Max);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(40, "\n              ");
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "complement-card-grid");
                foreach (var option in group.Options)
                    builder.AddContent(43, Card(group, option));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenElement(44, "footer");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "complement-footer-info");
        // While any minimum is unmet the footer shows that shortfall; otherwise it shows how many
        // options are selected.
        if (Missing > 0)
        {
            builder.OpenElement(47, "span");
            builder.AddAttribute(48, "class", "complement-count");
            builder.AddContent(49, "Faltam ");
            builder.AddContent(50, Missing);
            builder.AddMarkupContent(51, " escolha(s) obrigatória(s)");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(52, "span");
            builder.AddAttribute(53, "class", "complement-count");
            builder.AddContent(54, Selected.Count == 0 ? "Nenhum selecionado" : $"{Selected.Count} selecionado(s)");
            builder.CloseElement();
        }
        // Select-all appears only for a lone default group with more than one option; it reads
        // "Limpar" when every option is already selected.
        if (OnlyDefault && Groups[0].Options.Count > 1)
        {
            builder.OpenElement(55, "button");
            builder.AddAttribute(56, "type", "button");
            builder.AddAttribute(57, "class", "complement-link");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create(this, ToggleAll));
            builder.AddContent(59, Selected.Count == Groups[0].Options.Count ? "Limpar" : "Marcar todos");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(60, "\n        ");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "complement-footer-actions");
        builder.OpenElement(63, "button");
        builder.AddAttribute(64, "type", "button");
        builder.AddAttribute(65, "class", "secondary");
        builder.AddAttribute(66, "onclick", EventCallback.Factory.Create(this, Cancel));
        builder.AddContent(67, "Cancelar");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n          ");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "button");
        builder.AddAttribute(71, "class", "primary");
        // Confirmar stays disabled while any minimum is unmet, and Confirm checks this again
        // itself.
        builder.AddAttribute(72, "disabled", Missing > 0);
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create(this, Confirm));
        builder.AddContent(74, Selected.Count == 0 ? "Confirmar" : $"Confirmar ({Selected.Count})");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one option as a toggle button. "is-full" marks an unselected card in a multi-choice
    /// group that has reached Max. It only adds styling: the button stays clickable and Toggle
    /// ignores the click. Single-choice groups never get it, because Toggle swaps the choice
    /// instead.
    /// </summary>
    private RenderFragment Card(ComplementChoiceGroup group, Product item) => builder =>
    {
        var selected = Selected.Contains(item.Id);
        var full = !selected && group.Max > 1 && CountIn(group) >= group.Max;
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "complement-card " + (selected ? "selected" : "") + " " + (full ? "is-full" : ""));
        builder.AddAttribute(3, "aria-pressed", selected ? "true" : "false");
        // The closure keeps the group so Toggle can apply that group's Max and options.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => Toggle(group, item.Id)));
        builder.AddMarkupContent(5, "<span class=\"complement-card-check\" aria-hidden=\"true\">✓</span>");
        var imageSource = ImageSource?.Invoke(item);
        // A null or blank image source falls back to the product's icon.
        if (!string.IsNullOrWhiteSpace(imageSource))
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", imageSource);
            builder.AddAttribute(8, "alt");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "complement-card-icon");
            builder.AddContent(8, item.Icon);
            builder.CloseElement();
        }
        builder.OpenElement(9, "strong");
        builder.AddContent(10, item.Name);
        builder.CloseElement();
        // Only options with a positive price show a surcharge line, e.g. 3m as "+ R$ 3,00".
        if (item.Price > 0)
        {
            builder.OpenElement(11, "small");
            builder.AddContent(12, "+ " + item.Price.ToString("C2", new CultureInfo("pt-BR")));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Clicking a selected option always deselects it. With Max 1, the group's other picks are
    /// removed first so the new one replaces them. Otherwise the add is refused once the group
    /// holds Max picks, e.g. Max 3 with 3 chosen. With Max 0 or below, nothing can be added.
    /// </summary>
    private void Toggle(ComplementChoiceGroup group, int id)
    {
        if (Selected.Remove(id)) return;
        if (group.Max == 1)
            foreach (var option in group.Options) Selected.Remove(option.Id);
        else if (CountIn(group) >= group.Max)
            return;
        Selected.Add(id);
    }

    /// <summary>
    /// Shown only for a lone default group, so the set holds only that group's ids here. When every
    /// option is selected it clears the set; otherwise it adds every option.
    /// </summary>
    private void ToggleAll()
    {
        var options = Groups[0].Options;
        if (Selected.Count == options.Count) Selected.Clear();
        else foreach (var option in options) Selected.Add(option.Id);
    }

    private async Task Confirm()
    {
        if (Missing > 0) return;
        // Copied to an array before Clear, so the ids handed to the parent are not emptied along
        // with the set.
        var selected = Selected.ToArray();
        Selected.Clear();
        await OnConfirm.InvokeAsync(selected);
    }

    private async Task Cancel()
    {
        // Picks are dropped before the parent is notified, so the next opening starts with nothing
        // chosen.
        Selected.Clear();
        await OnCancel.InvokeAsync();
    }
}
