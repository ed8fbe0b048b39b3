/*
 * Code-behind for a Blazor settings card that controls the service used by the external table
 * tablet and waiter phone apps. It shows the service status, runs device pairing, lists and
 * removes paired devices, saves the tablet PIN, resets all access and opens Windows firewall
 * rules. Every store call goes through a fresh TableAppStore built from Settings. Each action sets
 * Working around its awaits and reports its outcome through SetMessage, which tags the text with a
 * scope so the markup can show it in the matching section. Pairing starts on Server, then a
 * background loop polls the device list until the code expires or is cleared. Actions that change
 * access raise OnAccessChanged for the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using FenviBex.Models;
using FenviBex.Platforms.Windows.Tables;
using FenviBex.Tables;
using QRCoder;

namespace FenviBex.Components
{
    /// <summary>
    /// Card de <c>Configurações › Comandas &amp; Mesas</c> que liga o serviço dos apps externos —
    /// o tablet do cliente (App Pedido na Mesa) e o celular do garçom (Comanda Eletrônica) —
    /// e gerencia pareamento e acessos.
    /// </summary>
    public partial class TableAppConfiguration
    {
        /// <summary>
        /// These scope strings select which section a message or pairing belongs to. ScopeWaiter is
        /// also compared with a device's LastTable in IsWaiterDevice.
        /// </summary>
        private const string ScopeService = "service";
        private const string ScopeTablet = "tablet";
        private const string ScopeWaiter = "comanda";

        [Parameter, EditorRequired] public TableControlSettings Settings { get; set; } = new();
        [Parameter] public TableAppServer? Server { get; set; }
        [Parameter] public string ServerMessage { get; set; } = "";
        [Parameter] public EventCallback OnAccessChanged { get; set; }
        [Parameter] public EventCallback OnRetry { get; set; }
        [Inject] private IServiceProvider Services { get; set; } = null!;

        /// <summary>
        /// A null Server reads as not running, so status text and device loading treat a missing
        /// server as stopped.
        /// </summary>
        bool Running => Server?.Running ?? false;

        bool Working;
        bool ConfirmReset;
        /// <summary>
        /// Set only after a successful list, so OnParametersSetAsync keeps retrying the load on
        /// each parameter update until one succeeds.
        /// </summary>
        bool DevicesLoaded;
        IReadOnlyList<TableAppDevice> Devices = Array.Empty<TableAppDevice>();
        IReadOnlyList<string> Addresses = Array.Empty<string>();
        string PairingCode = "";
        string PairingScope = "";
        string QrDataUri = "";
        string NewPin = "";
        string Message = "";
        string MessageScope = ScopeService;
        string DownloadScope = "";
        string DownloadQr = "";

        const string MesaDownloadUrl = "https://apps.example/aplicativos/PedidoMesa/PedidoNaMesa.apk";
        const string ComandaDownloadUrl = "https://apps.example/aplicativos/Comanda/ComandaEletronica.apk";

        string StatusText
        {
            get
            {
                if (!Settings.TabletAppEnabled) return "Desligado";
                // While not running, the card shows "Ligando…" only when the parent's message is
                // exactly that text. Any other message reads as off.
                if (!Running) return ServerMessage == "Ligando o serviço…" ? "Ligando…" : "Desligado";
                // Running is true only when Server is non-null, so the null-forgiving access holds
                // here.
                return Server!.Status;
            }
        }

        /// <summary>
        /// Each call builds a new store and connection factory from the current Settings. Nothing
        /// is cached, so changed connection settings apply on the next action.
        /// </summary>
        TableAppStore Store() => new(new TableDatabaseConnectionFactory(Settings, "pdvcontrolplus_mesas"));

        /// <summary>
        /// A device whose LastTable equals "comanda" is treated as a waiter phone. Any other device
        /// counts as a tablet for messages and removal scope.
        /// </summary>
        static bool IsWaiterDevice(TableAppDevice device) => device.LastTable == ScopeWaiter;

        void SetMessage(string scope, string text) { MessageScope = scope; Message = text; }

        protected override async Task OnParametersSetAsync()
        {
            if (Running && !DevicesLoaded) await LoadDevicesAsync();
            // An expired code is also dropped whenever parameters arrive, in addition to the
            // watcher loop's own expiry check.
            if (Server != null && PairingCode.Length > 0 && DateTimeOffset.UtcNow > Server.PairingExpiresAt)
                StopPairing();
        }

        async Task LoadDevicesAsync()
        {
            try
            {
                Devices = await Store().ListDevicesAsync();
                DevicesLoaded = true;
            }
            catch (Exception ex)
            {
                SetMessage(ScopeService, ex.Message);
            }
        }

        async Task StartPairing(string scope)
        {
            if (Server == null) return;
            Working = true;
            try
            {
                PairingCode = Server.StartPairing();
                PairingScope = scope;
                Addresses = TableAppServer.LocalAddresses();
                var store = await Store().EnsureStoreIdAsync();
                // Only the first local address goes into the QR. With no addresses, ip is empty.
                var ip = Addresses.FirstOrDefault() ?? "";
                // O tablet lê ip/port/code/store e pula a digitação.
                QrDataUri = scope == ScopeTablet
                    ? BuildQr($"pdvmesa://pair?ip={Uri.EscapeDataString(ip)}&port={Settings.TabletAppPort}&code={PairingCode}&store={store}")
                    : "";
                SetMessage(scope, "");
                // Not awaited, so StartPairing returns and Working clears while the watch keeps
                // running in the background.
                _ = WatchPairingAsync();
            }
            catch (Exception ex)
            {
                SetMessage(scope, ex.Message);
                // On failure the pairing fields are cleared so the card does not show a code that
                // never started.
                PairingCode = "";
                PairingScope = "";
            }
            finally
            {
                Working = false;
            }
        }

        /// <summary>
        /// Acompanha a chegada de aparelhos enquanto o código está válido e encerra o pareamento
        /// sozinho quando o código expira — não depende do Blazor re-renderizar.
        /// </summary>
        async Task WatchPairingAsync()
        {
            // New devices are detected by a change in count. For example, with known = 2 and a
            // list of 3, the last entry in the list is announced and known becomes 3.
            int known = Devices.Count;
            while (PairingCode.Length > 0 && Server != null && DateTimeOffset.UtcNow <= Server.PairingExpiresAt)
            {
                await Task.Delay(3000);
                // Re-checked after the delay because StopPairing from the UI may have cleared the
                // code while waiting. Returning here skips the final StopPairing.
                if (PairingCode.Length == 0) return; // encerrado pela tela
                try
                {
                    var devices = await Store().ListDevicesAsync();
                    if (devices.Count != known)
                    {
                        known = devices.Count;
                        Devices = devices;
                        var last = devices[^1];
                        SetMessage(IsWaiterDevice(last) ? ScopeWaiter : ScopeTablet,
                            (IsWaiterDevice(last) ? "Celular pareado: " : "Tablet pareado: ") + last.Name + ".");
                        // The loop runs outside the render dispatch after its awaits, so the UI
                        // refresh is marshalled through InvokeAsync.
                        await InvokeAsync(StateHasChanged);
                    }
                }
                catch (Exception) { }
            }
            // Reached when the code expires or Server goes null; it clears pairing state and
            // re-renders without waiting for Blazor.
            await InvokeAsync(() => { StopPairing(); StateHasChanged(); });
        }

        void StopPairing()
        {
            Server?.StopPairing();
            // Clearing PairingCode is what ends the watcher loop on its next check.
            PairingCode = "";
            PairingScope = "";
            QrDataUri = "";
        }

        void ToggleDownload(string scope)
        {
            // Choosing the already open scope hides its download QR. Choosing another scope
            // replaces it.
            if (DownloadScope == scope)
            {
                DownloadScope = "";
                DownloadQr = "";
                return;
            }
            DownloadScope = scope;
            DownloadQr = BuildQr(scope == ScopeWaiter ? ComandaDownloadUrl : MesaDownloadUrl);
        }

        async Task RemoveDeviceAsync(TableAppDevice device)
        {
            var scope = IsWaiterDevice(device) ? ScopeWaiter : ScopeTablet;
            Working = true;
            try
            {
                await Store().RemoveDeviceAsync(device.DeviceId);
                // The list is reloaded from the store instead of removing the item locally, so it
                // matches what was deleted.
                await LoadDevicesAsync();
                SetMessage(scope, "Acesso de " + device.Name + " removido.");
                await OnAccessChanged.InvokeAsync();
            }
            catch (Exception ex)
            {
                SetMessage(scope, ex.Message);
            }
            finally
            {
                Working = false;
            }
        }

        async Task SavePinAsync()
        {
            Working = true;
            try
            {
                await Store().SetAdminPinAsync(NewPin);
                // NewPin is cleared only after a successful save, so a failed save keeps the typed
                // value.
                NewPin = "";
                SetMessage(ScopeTablet, "PIN dos tablets atualizado.");
                await OnAccessChanged.InvokeAsync();
            }
            catch (Exception ex)
            {
                SetMessage(ScopeTablet, ex.Message);
            }
            finally
            {
                Working = false;
            }
        }

        async Task ResetAccessAsync()
        {
            Working = true;
            try
            {
                var store = Store();
                await store.ResetAccessAsync();
                if (Server != null)
                {
                    // After the reset, the store id is fetched again and pushed to the server, so
                    // later pairings carry the new id. StopPairing then drops any code shown with
                    // the old one.
                    var newStoreId = await store.EnsureStoreIdAsync();
                    Server.RefreshStoreId(newStoreId);
                }
                StopPairing();
                ConfirmReset = false;
                await LoadDevicesAsync();
                SetMessage(ScopeService, "Acesso recriado. Pareie cada tablet e celular de novo.");
                await OnAccessChanged.InvokeAsync();
            }
            catch (Exception ex)
            {
                SetMessage(ScopeService, ex.Message);
            }
            finally
            {
                Working = false;
            }
        }

        async Task AuthorizeWindowsAsync()
        {
            Working = true;
            try
            {
                // The firewall configurator is an optional service. When it is absent, the
                // exception ends up as the service message.
                var firewall = Services.GetService<IWindowsFirewallConfigurator>()
                    ?? throw new InvalidOperationException("Configurador do Windows indisponível.");
                await firewall.EnsureTabletAppRulesAsync(Settings.TabletAppPort);
                SetMessage(ScopeService, "Liberado no Windows.");
                // If the service is still off after the rules are opened, the parent is asked to
                // try starting it again.
                if (!Running) await OnRetry.InvokeAsync();
            }
            catch (Exception ex)
            {
                SetMessage(ScopeService, ex.Message);
            }
            finally
            {
                Working = false;
            }
        }

        /// <summary>
        /// Encodes the content with medium error correction at 8 pixels per module. The PNG is
        /// returned as a data URI that can be used directly as an image source.
        /// </summary>
        static string BuildQr(string content)
        {
            using var generator = new QRCodeGenerator();
            using var data = generator.CreateQrCode(content, QRCodeGenerator.ECCLevel.M);
            return "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(8));
        }
    }
}
