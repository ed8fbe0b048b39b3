/*
 * Holds the removal reason typed into a confirmation dialog, sends it trimmed to the parent's
 * confirm callback, and clears it on cancel or once the parent has hidden the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

public partial class TableItemRemovalDialog
{
    private string Reason = "";

    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string Title { get; set; } = "";
    [Parameter] public string Description { get; set; } = "";
    [Parameter] public string Placeholder { get; set; } = "Motivo obrigatório";
    [Parameter] public string ConfirmText { get; set; } = "Confirmar";
    [Parameter] public EventCallback<string> OnConfirm { get; set; }
    [Parameter] public EventCallback OnCancel { get; set; }

    private async Task ConfirmAsync()
    {
        await OnConfirm.InvokeAsync(Reason.Trim());
        // Visible is checked after the parent's handler has run, so the reason stays if the dialog
        // is still shown, letting the user retry without retyping.
        if (!Visible) Reason = "";
    }

    private async Task CancelAsync()
    {
        Reason = "";
        await OnCancel.InvokeAsync();
    }
}
