/*
 * Renders a modal, built directly into the render tree, where the user splits each combo group's
 * required quantity among that group's options and then confirms or cancels. Selection maps a
 * group id to option ids and their chosen quantities. Missing and Complete read that map to drive
 * the badges, the steppers and the footer, and Change is the only method that adds to it. Confirm
 * hands the filled map to the parent through OnConfirm, and Cancel discards it. Both leave an
 * empty map for the next combo; until one of them runs, picks survive re-renders and hiding the
 * dialog.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using FenviBex.Models;

namespace FenviBex.Components;

public class ProductComboDialog : ComponentBase
{
    /// <summary>
    /// Pairs a group with the products offered for it. With exactly one option the group is Fixed:
    /// it gets no stepper, shows its Quantity as already included, and Missing treats it as never
    /// short, so it never gets an entry in Selection.
    /// </summary>
    public sealed record GroupView(ProductComboGroup Group, IReadOnlyList<Product> Options)
    {
        public bool Fixed => Options.Count == 1;
    }

    /// <summary>
    /// Shared by every instance to format prices as Brazilian real currency, e.g. 12.5m becomes "R$
    /// 12,50".
    /// </summary>
    private static readonly CultureInfo Culture = new("pt-BR");

    [Parameter] public bool Visible { get; set; }
    [Parameter] public Product? Product { get; set; }
    [Parameter] public IReadOnlyList<GroupView> Groups { get; set; } = [];
    /// <summary>
    /// Receives the Selection map itself: group id to option id to quantity. Fixed groups have no
    /// key, and an option stepped up and back down keeps an entry with quantity 0.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyDictionary<long, Dictionary<int, int>>> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }
    /// <summary>
    /// Number of combos still to build; the header suffix appears only above 1, e.g. 3 gives " ·
    /// FALTAM 3 COMBOS".
    /// </summary>
    [Parameter] public int Remaining { get; set; }

    /// <summary>
    /// Kept across renders and across Visible changes; only Confirm and Cancel replace it with an
    /// empty map.
    /// </summary>
    private Dictionary<long, Dictionary<int, int>> Selection { get; set; } = new();
    /// <summary>
    /// True when every group's shortfall is zero; with no groups at all it is true, so Confirmar is
    /// enabled at once.
    /// </summary>
    private bool Complete => Groups.All(group => Missing(group) == 0);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing renders while hidden or without a product, but Selection is left as it was.
        if (!Visible || Product is null) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-backdrop complement-dialog-backdrop");
        builder.AddAttribute(2, "role", "presentation");

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "complement-dialog combo-dialog");
        builder.AddAttribute(5, "role", "dialog");
        builder.AddAttribute(6, "aria-modal", "true");
        builder.AddAttribute(7, "aria-labelledby", "combo-title");

        builder.OpenElement(8, "header");
        builder.OpenElement(9, "div");
        builder.OpenElement(10, "small");
        builder.AddContent(11, "MONTE O COMBO");
        builder.AddContent(12, Remaining > 1 ? $" · FALTAM {Remaining} COMBOS" : "");
        builder.CloseElement();
        builder.OpenElement(13, "h2");
        builder.AddAttribute(14, "id", "combo-title");
        builder.AddContent(15, Product.Name);
        builder.AddMarkupContent(16, " · ");
        builder.AddContent(17, Product.Price.ToString("C2", Culture));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "aria-label", "Cancelar combo");
        builder.AddAttribute(21, "onclick", EventCallback.Factory.Create(this, Cancel));
        builder.AddMarkupContent(22, "×");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(23, "\n      ");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "combo-dialog-groups");
        // Sequence numbers inside the loops are fixed per source position, so each group and
        // option reuses the same numbers and the diff matches them by order.
        foreach (var group in Groups)
        {
            // Computed once per group, both for the badge and to disable every plus button of the
            // group once its quantity is reached.
            var missing = Missing(group);
            builder.OpenElement(26, "section");
            builder.AddAttribute(27, "class", "combo-dialog-group");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "combo-dialog-group-head");
            builder.OpenElement(30, "strong");
            builder.AddContent(31, group.Group.Name);
            builder.CloseElement();
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", missing == 0 ? "complete" : "");
            // Fixed groups show their included quantity; others show "Completo" or the shortfall,
            // e.g. Quantity 3 with 1 chosen gives "Faltam 2".
            builder.AddContent(34, group.Fixed ? $"{group.Group.Quantity} incluso(s)"
                                 : missing == 0 ? "Completo" : $"Faltam {missing}");
            builder.CloseElement();
            builder.CloseElement();

            foreach (var option in group.Options)
            {
                var quantity = Quantity(group, option);
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "combo-dialog-option");
                builder.OpenElement(37, "span");
                builder.AddContent(38, option.Name);
                builder.CloseElement();
                if (group.Fixed)
                {
                    builder.OpenElement(39, "strong");
                    builder.AddContent(40, group.Group.Quantity);
                    builder.AddContent(41, " x");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "combo-stepper");
                    builder.OpenElement(44, "button");
                    builder.AddAttribute(45, "type", "button");
                    builder.AddAttribute(46, "aria-label", "Menos " + option.Name);
                    // Minus is disabled at 0 and plus once the group is full; Change repeats both
                    // checks, so a click cannot push a count below 0 or past the group's Quantity.
                    builder.AddAttribute(47, "disabled", quantity == 0);
                    // Each lambda captures its own group and option, since foreach variables are
                    // fresh on every iteration in C#.
                    builder.AddAttribute(48, "onclick", EventCallback.Factory.Create(this, () => Change(group, option, -1)));
                    builder.AddMarkupContent(49, "−");
                    builder.CloseElement();
                    builder.AddMarkupContent(50, "\n                    ");
                    builder.OpenElement(51, "b");
                    builder.AddContent(52, quantity);
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\n                    ");
                    builder.OpenElement(54, "button");
                    builder.AddAttribute(55, "type", "button");
                    builder.AddAttribute(56, "aria-label", "Mais " + option.Name);
                    builder.AddAttribute(57, "disabled", missing == 0);
                    builder.AddAttribute(58, "onclick", EventCallback.Factory.Create(this, () => Change(group, option, 1)));
                    builder.AddContent(59, "+");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(60, "\n      ");
        builder.OpenElement(61, "footer");
        builder.OpenElement(62, "div");
        builder.AddAttribute(63, "class", "complement-footer-info");
        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "complement-count");
        // Sums the shortfalls of all groups, e.g. two groups missing 1 and 2 show "Faltam 3
        // item(ns)".
        builder.AddContent(66, Complete ? "Tudo escolhido" : $"Faltam {Groups.Sum(group => Missing(group))} item(ns)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n        ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "complement-footer-actions");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "type", "button");
        builder.AddAttribute(72, "class", "secondary");
        builder.AddAttribute(73, "onclick", EventCallback.Factory.Create(this, Cancel));
        builder.AddContent(74, "Cancelar");
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n          ");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "type", "button");
        builder.AddAttribute(78, "class", "primary");
        // Disabled until Complete; Confirm checks Complete again before handing anything out.
        builder.AddAttribute(79, "disabled", !Complete);
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create(this, Confirm));
        builder.AddContent(81, "Confirmar");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Treats a missing group entry or a missing option entry as 0.
    /// </summary>
    private int Quantity(GroupView group, Product option)
        => Selection.GetValueOrDefault(group.Group.Id)?.GetValueOrDefault(option.Id) ?? 0;

    /// <summary>
    /// Quantity minus the sum of the group's chosen counts, e.g. Quantity 3 with options at 2 and 1
    /// gives 0; Fixed groups always give 0. Because Change refuses increments once this reaches 0,
    /// picks cannot exceed Quantity.
    /// </summary>
    private int Missing(GroupView group)
        => group.Fixed ? 0
         : group.Group.Quantity - (Selection.GetValueOrDefault(group.Group.Id)?.Values.Sum() ?? 0);

    /// <summary>
    /// Applies a +1 or −1 step. It rejects a step below 0 or an increment into a full group,
    /// creates the group's inner map on first use, and stores the new count for the option, even
    /// when that count is 0.
    /// </summary>
    private void Change(GroupView group, Product option, int delta)
    {
        int quantity = Quantity(group, option) + delta;
        if (quantity < 0 || (delta > 0 && Missing(group) == 0)) return;
        if (!Selection.TryGetValue(group.Group.Id, out var values)) Selection[group.Group.Id] = values = new();
        values[option.Id] = quantity;
    }

    private async Task Confirm()
    {
        if (!Complete) return;
        // The filled map is passed on and a new one takes its place, so the parent keeps exactly
        // what was confirmed and the next combo starts empty.
        var selected = Selection;
        Selection = new();
        await OnConfirm.InvokeAsync(selected);
    }

    private async Task Cancel()
    {
        // Picks are discarded before the parent is notified, so reopening starts fresh.
        Selection = new();
        await OnCancel.InvokeAsync();
    }
}
