/*
 * Code-behind for a Blazor component that fetches pending event details through a callback from
 * its parent, tracking whether the list is open and whether a fetch is running.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using FenviBex;
using FenviBex.Data;
using static FenviBex.Sync.FiscalConfiguration;
using Evvinor.Business.DFe;
using Evvinor.Business.DFe.Security;
using Evvinor.Business.DFe.Servicos;
using Evvinor.Business.DFe.Servicos.NFCe;
using Evvinor.Business.DFe.Xml.NFe;

namespace FenviBex.Components;

public partial class TerminalConfiguration : ComponentBase
{
    private bool PendingOpen;
    private bool PendingLoading;
    private IReadOnlyList<StoreCertificate> StoreCertificates;
    private List<PendingEventDetail> PendingDetails = [];

    /// <summary>
    /// The parent must set this, because its default of null would throw when the list opens.
    /// </summary>
    [Parameter] public Func<Task<List<PendingEventDetail>>> OnLoadPending { get; set; } = default!;

    // Eventos que ainda aguardam a retaguarda, lidos de novo a cada abertura da lista.
    private async Task OpenPendingAsync()
    {
        PendingOpen = true;
        PendingLoading = true;
        // If the loader throws, the previous details are kept and finally still clears the loading
        // flag.
        try { PendingDetails = await OnLoadPending(); }
        finally { PendingLoading = false; }
    }
}
