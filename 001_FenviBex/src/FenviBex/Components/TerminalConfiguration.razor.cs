using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.JSInterop;
using Microsoft.Maui.Storage;
using FenviBex;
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
}
