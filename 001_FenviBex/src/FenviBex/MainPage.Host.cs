/*
 * Hosts the PDV's Blazor view alongside three WebViews (WhatsApp, Zé, Retaguarda) and places each
 * auxiliary view in the area its bridge state publishes. A hidden view is parked off-screen so its
 * page stays loaded. Each Apply method sets its view's Source only on the first enabled state,
 * then starts that view's timers or hooks. Keyboard focus goes back to the PDV view whenever no
 * auxiliary view is shown. Periodic work runs on dispatcher timers, and some ticks use busy flags
 * to skip while a previous run is still going. Script helpers wrap JavaScript bodies, pass
 * arguments as JSON literals and decode ExecuteScriptAsync results.
 */
using System.Globalization;
using FenviBex.Data;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Web.WebView2.Core;

namespace FenviBex;

// Núcleo da página: as views, a posição das janelas auxiliares (WhatsApp, Zé, Retaguarda)
// nas áreas publicadas pelas pontes, os timers e os utilitários de script.
public partial class MainPage
{
    public static MainPage? Current { get; private set; }

    private BlazorWebView PdvWebView = null!;
    private Microsoft.Maui.Controls.WebView WhatsAppView = null!;
    private Microsoft.Maui.Controls.WebView ZeDeliveryView = null!;
    private Microsoft.Maui.Controls.WebView RetaguardaView = null!;

    private void OnPdvWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs args)
    {
        // Current is set only when the Blazor view finishes initializing, so static callers see
        // null until then.
        Current = this;
        MonitorBlazorErrors(args);
    }

    // Links para fora do WhatsApp abrem no navegador padrão.
    private void OnWhatsAppNavigating(object? sender, WebNavigatingEventArgs e)
    {
        // URLs that fail to parse and hosts ending in whatsapp.com stay in the view; any other
        // absolute URL is cancelled and given to the system launcher.
        if (!Uri.TryCreate(e.Url, UriKind.Absolute, out var uri) || uri.Host.EndsWith("whatsapp.com", StringComparison.OrdinalIgnoreCase))
            return;
        e.Cancel = true;
        _ = Launcher.Default.OpenAsync(uri);
    }

    /// <summary>
    /// Fire-and-forget: the hook result is discarded here, and PollUnreadAsync and
    /// InsertWhatsAppTextAsync retry it when no core is held yet.
    /// </summary>
    private void ConfigureWhatsAppPlatformView() => _ = TryHookTitleAsync();

    private void OnWhatsAppChanged(WhatsAppHostState state)
        => MainThread.BeginInvokeOnMainThread(() => ApplyWhatsApp(state));

    private void ApplyWhatsApp(WhatsAppHostState state)
    {
        // The URL is assigned and the 5-second unread poll started only once; later disable and
        // enable cycles reuse the loaded page and the same timer.
        if (state.Enabled && !_whatsAppLoaded)
        {
            _whatsAppLoaded = true;
            WhatsAppView.Source = WhatsAppUrl;
            _unreadTimer = StartTimer(TimeSpan.FromSeconds(5), PollUnreadAsync);
        }
        // The last size is recorded only while the view is shown, so parking it keeps the previous
        // values.
        _whatsAppShown = Place(WhatsAppView, state.Enabled, state.Visible, state.X, state.Y, state.Width, state.Height);
        if (_whatsAppShown)
            (_lastWidth, _lastHeight) = (state.Width, state.Height);
        // The WhatsApp browser is asked for a low memory target while hidden and a normal one
        // while shown.
        SetBrowserMemoryMode(!_whatsAppShown);
        if (!_whatsAppShown)
            EnsurePdvKeyboardFocus();
    }

    private void ApplyZeDelivery(ZeDeliveryHostState state)
    {
        if (state.Enabled && !_zeLoaded)
        {
            _zeLoaded = true;
            ZeDeliveryView.Source = ZeDeliveryUrl;
            _ = StartZeAsync();
        }
        _zeShown = Place(ZeDeliveryView, state.Enabled, state.Visible, state.X, state.Y, state.Width, state.Height);
        // InputTransparent stops the parked Zé view from taking pointer input while it is
        // off-screen.
        ZeDeliveryView.InputTransparent = !_zeShown;
        if (_zeShown)
            (_zeLastWidth, _zeLastHeight) = (state.Width, state.Height);
        else
            EnsurePdvKeyboardFocus();
    }

    private void ApplyRetaguarda(RetaguardaHostState state)
    {
        if (state.Enabled && !_retaguardaLoaded)
        {
            _retaguardaLoaded = true;
            RetaguardaView.Source = RetaguardaUrl;
            // Shortcut hooking for the Retaguarda view happens once, on the same first load that
            // sets its URL.
            _ = HookViewShortcutsAsync(RetaguardaView);
        }
        _retaguardaShown = Place(RetaguardaView, state.Enabled, state.Visible, state.X, state.Y, state.Width, state.Height);
        RetaguardaView.InputTransparent = !_retaguardaShown;
        if (!_retaguardaShown)
            EnsurePdvKeyboardFocus();
    }

    // Mostra a view na área publicada; escondida, fica estacionada fora da tela e segue carregada.
    private static bool Place(Microsoft.Maui.Controls.WebView view, bool enabled, bool visible, double x, double y, double width, double height)
    {
        // A view counts as shown only when it is enabled, visible, and has positive width and
        // height. For example, enabled and visible with width 0 gives false, so the view is
        // parked. IsVisible follows enabled alone, so a disabled view is hidden outright, while an
        // enabled but hidden one stays rendered at ParkedOffset. The size is only changed when the
        // view is shown.
        var shown = enabled && visible && width > 0 && height > 0;
        view.IsVisible = enabled;
        view.Margin = shown ? new Thickness(x, y, 0, 0) : new Thickness(ParkedOffset, ParkedOffset, 0, 0);
        if (shown)
        {
            view.WidthRequest = width;
            view.HeightRequest = height;
        }
        return shown;
    }

    private async Task StartZeAsync()
    {
        // Without a Zé core nothing starts. The order timer (20 s) and the cookie keep-alive (5
        // min) are created only after the session step finishes.
        var core = await GetZeDeliveryCoreAsync();
        if (core is null)
            return;
        await EnsureZeSessionAsync(core);
        _zeOrderTimer = StartTimer(TimeSpan.FromSeconds(20), SyncZeOrdersAsync);
        _zeCookieTimer = StartTimer(TimeSpan.FromMinutes(5), () => KeepZeCookiesAliveAsync(core));
    }

    // Pedidos lidos do portal do Zé vão para a store de delivery; itens sem preço e pedidos
    // que saíram da lista de ativos são completados pelo detalhe (até 3 tentativas cada).
    private async Task SyncZeOrdersAsync()
    {
        // The tick is skipped while a previous sync runs, while the portal is being automated, or
        // until the importer, the store and the core all exist.
        if (_zeOrderBusy || _zeAutomating || _zeImporter is null || _deliveryStore is null || _zeCore is not { } core)
            return;
        _zeOrderBusy = true;
        try
        {
            _zeOrderTicks++;
            // Only a refresh that answers "ok" continues; the whole active list is then imported
            // as one JSON array.
            if (await RefreshZeOrdersAsync() != "ok")
                return;
            await _zeImporter.ImportAsync(JsonSerializer.SerializeToElement(_zeOrders), fromHistory: false);
            // Set of the active orders' numbers reduced to digits. An order without a number adds
            // an empty string.
            var active = _zeOrders.Select(order => OnlyDigits(order.TryGetProperty("number", out var n) ? n.ToString() : "")).ToHashSet();
            foreach (var order in await _deliveryStore.ListAsync())
            {
                var number = order.ExternalNumber;
                // The detail query runs only while the order still needs detail, and at most 3
                // times per number. The counter rises even when the query fails or returns
                // nothing.
                if (ZeOrderImporter.NeedsDetail(order) && Attempt(_zeDetailTries, number)
                    && await ExecuteGraphQlAsync(core, "sellerOrderDetail", ZeDetailQuery, JsonSerializer.Serialize(new { number })) is { } detail
                    && detail.TryGetProperty("sellerOrderDetail", out var full))
                    await _zeImporter.ApplyDetailAsync(full);
                // An order waiting for the Zé to finish that has left the active list is re-read
                // with the status query and imported as history.
                if (ZeOrderImporter.AwaitingZeFinish(order) && !active.Contains(number) && Attempt(_zeFinishTries, number)
                    && await ExecuteGraphQlAsync(core, "sellerOrderDetail", ZeStatusQuery, JsonSerializer.Serialize(new { number })) is { } status
                    && status.TryGetProperty("sellerOrderDetail", out var current))
                    await _zeImporter.ImportAsync(JsonSerializer.SerializeToElement(new[] { current }), fromHistory: true);
            }
            // Listeners are notified once per completed pass, after every stored order has been
            // checked.
            _deliveryStore.NotifyChanged();
        }
        catch (Exception ex)
        {
            // LogOnce shares one flag across the page, so this is written only if no earlier error
            // was logged.
            LogOnce(ex, "Leitura dos pedidos do Zé");
        }
        finally
        {
            // The busy flag is cleared on every exit, including the early return when the refresh
            // fails.
            _zeOrderBusy = false;
        }

        static bool Attempt(Dictionary<string, int> tries, string number)
        {
            // Example: the first call for a number stores 1 and returns true; the fourth call
            // stores 4 and returns false.
            tries[number] = tries.GetValueOrDefault(number) + 1;
            return tries[number] <= 3;
        }
    }

    private void UpdateZeSupport()
    {
        // ??= keeps a single 4-second support timer while support is enabled. Disabling stops it,
        // drops it, and resets _supportBaseline.
        if (_zeDelivery is { SupportEnabled: true })
            _supportTimer ??= StartTimer(TimeSpan.FromSeconds(4), SupportRoundAsync);
        else
        {
            _supportTimer?.Stop();
            _supportTimer = null;
            _supportBaseline = false;
        }
    }

    private async Task PollUnreadAsync()
    {
        // && binds tighter than ||, so this returns when a poll is already running, or when there
        // is no core and hooking the title fails.
        if (_polling || _core is null && !await TryHookTitleAsync())
            return;
        _polling = true;
        // The decoded count is wrapped in parentheses to fit the title pattern; for example, a
        // script result of 3 becomes "(3)", which sets the unread count to 3.
        try { OnWhatsAppTitle("(" + Decode(await _core!.ExecuteScriptAsync(UnreadScript)) + ")"); }
        catch (Exception ex) { LogOnce(ex, "Não lidas do WhatsApp"); }
        finally { _polling = false; }
    }

    private void OnWhatsAppTitle(string title)
    {
        // The first parenthesized run of digits is used; a null title or no match sets the count
        // to 0.
        var match = Regex.Match(title ?? "", @"\((\d+)\)");
        _whatsApp?.SetUnread(match.Success ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) : 0);
    }

    private void OnShortcutMessage(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var message = e.TryGetWebMessageAsString() ?? "";
        // Only messages carrying the bridge prefix are handled; the text after the prefix is
        // raised on the main thread.
        if (message.StartsWith(PdvShortcutBridge.MessagePrefix, StringComparison.Ordinal))
            MainThread.BeginInvokeOnMainThread(() => _shortcuts?.Raise(message[PdvShortcutBridge.MessagePrefix.Length..]));
    }

    // Links do portal que abririam outra janela abrem na própria view do Zé.
    private void HookZeLinks(CoreWebView2 core)
    {
        // The flag keeps the handler from being attached twice, which would navigate twice per
        // request.
        if (_zeLinksHooked)
            return;
        _zeLinksHooked = true;
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops the new window from opening, and the same core
            // navigates to the target instead.
            e.Handled = true;
            core.Navigate(e.Uri);
        };
    }

    // Com uma janela auxiliar na frente, o teclado fica com ela; senão volta para o PDV.
    private void EnsurePdvKeyboardFocus()
    {
        // Focus is taken back only while the app window is active and none of the three auxiliary
        // views is shown.
        if (_windowActive && !_whatsAppShown && !_zeShown && !_retaguardaShown)
            PdvWebView.Focus();
    }

    private void StartKeyboardGuard()
    {
        // Runs every second. Only the first exception is logged, with its own flag; later ones are
        // swallowed so the timer keeps running.
        _keyboardGuard = StartTimer(TimeSpan.FromSeconds(1), () =>
        {
            try { EnsurePdvKeyboardFocus(); }
            catch (Exception ex) when (!_keyboardGuardLogged)
            {
                _keyboardGuardLogged = true;
                AppErrorLog.Write(ex, "Foco do teclado no PDV");
            }
            catch (Exception) { }
            return Task.CompletedTask;
        });
    }

    private Task<IReadOnlyList<int>> ReadBrowserProcessIdsAsync()
    {
        // Collects the browser process ids of the PDV, WhatsApp and Zé cores. Cores that are
        // missing or have id 0 are dropped, and repeated ids collapse to one.
        var cores = new[] { (PdvWebView.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.WebView2)?.CoreWebView2, _core, _zeCore };
        IReadOnlyList<int> ids = cores.Where(core => core is { BrowserProcessId: > 0 }).Select(core => (int)core!.BrowserProcessId).Distinct().ToList();
        return Task.FromResult(ids);
    }

    private void SetBrowserMemoryMode(bool low)
    {
        _lowMemory = low;
        if (_core is not null)
            _core.MemoryUsageTargetLevel = low ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
    }

    private async Task<bool> InsertWhatsAppTextAsync(string text)
    {
        // Returns false when WhatsApp was never loaded or no core can be hooked. The text is
        // JSON-encoded and the call is closed with ")". Success means the script answered "ok".
        if (!_whatsAppLoaded || _core is null && !await TryHookTitleAsync())
            return false;
        return Decode(await _core!.ExecuteScriptAsync(InsertTextScript + Js(text) + ")")) == "ok";
    }

    // Atendimento: só contatos autorizados, e só mensagens "suporte <nome ou pedido>".
    private bool AddSupportRequest(List<(string chat, string text)> requests, string chat, string text)
    {
        // The text is trimmed and lowercased before matching. A contact is authorized by equal
        // normalized names, or by equal digits when the contact has at least 8 digits; for
        // example, "(11) 2345-6789" matches chat "1123456789".
        var match = SupportCommand.Match(text.Trim().ToLowerInvariant());
        var authorized = _zeDelivery?.AuthorizedContacts.Any(contact =>
            Norm(contact) == Norm(chat) || OnlyDigits(contact).Length >= 8 && OnlyDigits(contact) == OnlyDigits(chat)) == true;
        // Each chat gets at most one request per batch; a repeat returns false.
        if (!match.Success || !authorized || requests.Any(request => request.chat == chat))
            return false;
        requests.Add((chat, match.Groups["q"].Value.Trim()));
        return true;
    }

    private async Task HandleSupportAsync(string chat, string text)
    {
        // Any reply result other than "enviado" goes to LogOnce.
        var result = await ReplyToChatAsync(chat, await BuildSupportReplyAsync(text));
        if (result != "enviado")
            LogOnce(new InvalidOperationException(result), "Resposta de suporte no WhatsApp");
    }

    private ZeOrderView ToOrderView(JsonElement order)
    {
        // The address reads "street, number - complement - neighborhood - city", leaving out empty
        // parts; with no complement it becomes "street, number - neighborhood - city". The phone
        // comes from _zePhones and is empty when the number is unknown.
        var number = ReadOrderPath(["number"], order);
        var address = string.Join(" - ", new[]
        {
            string.Join(", ", new[] { ReadOrderPath(["delivery", "address", "street"], order), ReadOrderPath(["delivery", "address", "number"], order) }.Where(part => part.Length > 0)),
            ReadOrderPath(["delivery", "address", "complement"], order),
            ReadOrderPath(["delivery", "address", "neighborhood"], order),
            ReadOrderPath(["delivery", "address", "city"], order)
        }.Where(part => part.Length > 0));
        return new ZeOrderView(number, ReadOrderPath(["customer", "name"], order), _zePhones.GetValueOrDefault(number, ""), address);
    }

    private async Task<bool> ClickPositionAsync(CoreWebView2 core, string position)
    {
        // An empty position means the element was not found, so nothing is clicked. Otherwise the
        // position is JSON with x and y.
        if (position.Length == 0)
            return false;
        using var doc = JsonDocument.Parse(position);
        await ClickAtAsync(doc.RootElement.GetProperty("x").GetDouble(), doc.RootElement.GetProperty("y").GetDouble(), core);
        return true;
    }

    private static async Task PressEnterAsync(CoreWebView2 core, bool native)
    {
        if (native)
        {
            // The native path sends real key down and up events through the DevTools protocol. The
            // other path dispatches synthetic keyboard events on the box found by FindBoxJs and
            // does nothing when no box is found.
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13,\"text\":\"\\r\"}");
            await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13}");
            return;
        }
        await core.ExecuteScriptAsync("(function(){" + FindBoxJs +
            "if(!box)return;['keydown','keypress','keyup'].forEach(function(t){box.dispatchEvent(new KeyboardEvent(t,{key:'Enter',code:'Enter',keyCode:13,which:13,bubbles:true,cancelable:true}));});})()");
    }

    /// <summary>
    /// Parses the open chat's header and compares it with the expected title through SameChat.
    /// </summary>
    private async Task<bool> OpenChatHasTitleAsync(CoreWebView2 core, string title)
        => SameChat(ParseList(Decode(await core.ExecuteScriptAsync(ChatHeaderScript))), title);

    private static Task<string> ZeFindLeafAsync(CoreWebView2 core, string text)
        => ZeScriptAsync(core, "var e=leaf(" + Js(text) + ");return e?pos(e):'';");

    private static Task<string> ZeFindButtonAsync(CoreWebView2 core, string text)
        => ZeScriptAsync(core, "var n=norm(" + Js(text) + ");var b=all().filter(function(e){return (e.tagName==='BUTTON'||e.getAttribute('role')==='button')&&!e.disabled&&norm(txt(e))===n&&vis(e);})[0];return b?pos(b):'';");

    private async Task CloseZeDialogsAsync(CoreWebView2 core)
    {
        // Clicks the close button, then the cancel button, each only if it is found, and finishes
        // with Escape.
        foreach (var label in new[] { ZeFechar, ZeCancelar })
            await ClickPositionAsync(core, await ZeFindButtonAsync(core, label));
        await ZeEscapeAsync(core);
    }

    private IDispatcherTimer StartTimer(TimeSpan interval, Func<Task> tick)
    {
        // The timer ticks on the UI dispatcher and starts right away, with the first tick one
        // interval later.
        var timer = Dispatcher.CreateTimer();
        timer.Interval = interval;
        timer.Tick += async (_, _) => await tick();
        timer.Start();
        return timer;
    }

    private void LogOnce(Exception ex, string context)
    {
        // After the first logged error, later errors from any context are dropped.
        if (_errorLogged)
            return;
        _errorLogged = true;
        AppErrorLog.Write(ex, context);
    }

    // Resultado de ExecuteScriptAsync vem em JSON: texto vira texto, null vira vazio.
    private static string Decode(string result)
    {
        try
        {
            using var doc = JsonDocument.Parse(result);
            // Examples: "\"abc\"" gives abc, null gives "", 5 gives "5", and an object returns its
            // raw JSON. Text that is not JSON is returned unchanged.
            return doc.RootElement.ValueKind switch
            {
                JsonValueKind.String => doc.RootElement.GetString() ?? "",
                JsonValueKind.Null or JsonValueKind.Undefined => "",
                _ => doc.RootElement.GetRawText()
            };
        }
        catch (JsonException)
        {
            return result;
        }
    }

    /// <summary>
    /// Produces a quoted, escaped JSON string, used in the scripts as a JavaScript string literal.
    /// </summary>
    private static string Js(string value) => JsonSerializer.Serialize(value);

    /// <summary>
    /// Puts ZeLib before each body, inside an immediately invoked function.
    /// </summary>
    private static string ZeScript(string body) => "(function(){" + ZeLib + body + "})()";

    private static async Task<bool> WaitUntilAsync(Func<Task<bool>> condition, int timeoutMs, int intervalMs)
    {
        // The condition is checked at least once even with a timeout of 0. For example, a 3000 ms
        // timeout with a 500 ms interval checks about six or seven times before returning false.
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        do
        {
            if (await condition())
                return true;
            await Task.Delay(intervalMs);
        } while (DateTime.UtcNow < end);
        return false;
    }

    private static string Norm(string value)
    {
        // FormD splits accented letters into a base letter plus a mark, and the marks are dropped
        // because they are neither letters nor digits. For example, "Ação  Rápida!" becomes "acao
        // rapida".
        var decomposed = (value ?? "").Normalize(NormalizationForm.FormD);
        var kept = decomposed.Where(c => char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)).ToArray();
        return Regex.Replace(new string(kept), @"\s+", " ").Trim().ToLowerInvariant();
    }

    private static string OnlyDigits(string? value) => new((value ?? "").Where(char.IsDigit).ToArray());

    private static string FormatOrderNumber(string number)
    {
        var digits = OnlyDigits(number);
        // Nine digits are grouped 3-3-3, so "123456789" becomes "Nº 123 456 789"; any other length
        // returns the input unchanged.
        return digits.Length == 9 ? $"Nº {digits[..3]} {digits[3..6]} {digits[6..]}" : number;
    }
}
