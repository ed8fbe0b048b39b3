/*
 * Parameters for a panel listing table-closing journal entries. The parent supplies the list and
 * busy state, and handles reconcile requests.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

public partial class TableClosingRecoveryPanel
{
    [Parameter] public IReadOnlyList<TableClosingJournal> Items { get; set; } = Array.Empty<TableClosingJournal>();
    [Parameter] public bool Busy { get; set; }
    [Parameter] public EventCallback OnReconcile { get; set; }
}
