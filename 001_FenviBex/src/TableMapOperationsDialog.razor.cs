/*
 * Code for a dialog that acts on a table picked from the map. The parent supplies the context and
 * handles each action through callbacks. Renaming is local edit state: BeginRename copies
 * CurrentName into the input, and Enter sends the trimmed text to OnRename.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using FenviBex.Models;

namespace FenviBex.Components;

public partial class TableMapOperationsDialog
{
    private bool Renaming;
    private string NameInput = "";

    [Parameter] public TableMapOperationContext? Context { get; set; }
    [Parameter] public bool Busy { get; set; }
    [Parameter] public string CurrentName { get; set; } = "";
    [Parameter] public EventCallback OnTransfer { get; set; }
    [Parameter] public EventCallback OnConference { get; set; }
    [Parameter] public EventCallback OnRemoveService { get; set; }
    [Parameter] public EventCallback OnReopen { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    [Parameter] public EventCallback<string> OnRename { get; set; }

    protected override void OnParametersSet()
    {
        // When Context becomes null, such as when the dialog is dismissed, any unfinished rename
        // is dropped so the next table opens outside edit mode.
        if (Context is null) Renaming = false;
    }

    private void BeginRename()
    {
        NameInput = CurrentName;
        Renaming = true;
    }

    private Task SaveRename() => OnRename.InvokeAsync(NameInput.Trim());

    private Task RenameKeyDown(KeyboardEventArgs e)
    {
        // Only Enter submits, and Enter is ignored while the input is blank or whitespace.
        if (e.Key != "Enter" || string.IsNullOrWhiteSpace(NameInput)) return Task.CompletedTask;
        return SaveRename();
    }

    /// <summary>
    /// A null context, or any status other than the three listed, falls back to the unavailable
    /// label.
    /// </summary>
    private string StatusText => Context?.Summary.Status switch
    {
        TableStatus.Free => "Livre",
        TableStatus.Occupied => "Ocupada",
        TableStatus.InConference => "Em conferência",
        _ => "Indisponível"
    };

    private string Permanence => Context?.Summary.OpenedAt is { } opened
        ? FormatDuration(DateTimeOffset.Now - opened)
        : "—";

    /// <summary>
    /// Seconds are dropped. For example, 65 minutes gives "1h 05min", 42 minutes gives "42 min",
    /// and a negative span shows "0 min".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
        => duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours}h {duration.Minutes:00}min"
            : $"{Math.Max(0, duration.Minutes)} min";
}
