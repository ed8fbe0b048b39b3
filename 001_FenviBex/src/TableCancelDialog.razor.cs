/*
 * Parameters for a confirmation dialog that cancels a table. The parent controls visibility and
 * the busy state, and receives confirm or close through callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace FenviBex.Components;

public partial class TableCancelDialog
{
    [Parameter] public bool Visible { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string TableNumber { get; set; } = "";
    [Parameter] public EventCallback OnConfirm { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
}
