#if WINDOWS
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using WebView2 = Microsoft.UI.Xaml.Controls.WebView2;
#endif

using Microsoft.Maui.Controls;

namespace FenviBex;

public partial class MainPage : ContentPage
{
#if WINDOWS
    /// <summary>
    /// Registra no Diagnóstico as exceções JavaScript do Blazor WebView, capturadas pelo
    /// evento Runtime.exceptionThrown do DevTools, e depois ajusta a janela à área de trabalho.
    /// </summary>
    private async void MonitorBlazorErrors(BlazorWebViewInitializedEventArgs args)
    {
        try
        {
            var core = args.WebView.CoreWebView2;

            core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown")
                .DevToolsProtocolEventReceived += (_, eventArgs) =>
                    AppErrorLog.Write(new InvalidOperationException(eventArgs.ParameterObjectAsJson), "Erro JavaScript no Blazor WebView");

            await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");

            await Task.Delay(500);
            App.FitToWorkArea();
        }
        catch (Exception ex)
        {
            AppErrorLog.Write(ex, "Diagnóstico do Blazor WebView");
        }
    }
#endif

#if WINDOWS
    /// <summary>
    /// Obtém o CoreWebView2 da view do Zé Delivery, instalando na primeira vez os links,
    /// os scripts de sessão e os atalhos do PDV.
    /// </summary>
    private async Task<CoreWebView2?> GetZeDeliveryCoreAsync()
    {
        if (_zeCore is not null)
        {
            return _zeCore;
        }

        try
        {
            // 60 tentativas com intervalo de 250 ms: a View já pode estar carregando, mas
            // ainda sem NativeView (handler ainda não anexado).
            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (ZeDeliveryView.Handler?.PlatformView is WebView2 nativeView)
                {
                    if (nativeView.CoreWebView2 is null)
                    {
                        await nativeView.EnsureCoreWebView2Async();
                    }

                    if (nativeView.CoreWebView2 is CoreWebView2 core)
                    {
                        HookZeLinks(core);
                        await core.AddScriptToExecuteOnDocumentCreatedAsync(NoLeaveDialogScript);
                        await core.AddScriptToExecuteOnDocumentCreatedAsync(ZeSessionScript);
                        await core.AddScriptToExecuteOnDocumentCreatedAsync(ZeHookScript);
                        await core.ExecuteScriptAsync(ZeSessionScript);
                        await core.ExecuteScriptAsync(ZeHookScript);
                        await HookShortcutForwardingAsync(core);
                        _zeCore = core;
                        return core;
                    }

                    return null;
                }
                else
                {
                    await Task.Delay(250);
                }
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Início da leitura do portal do Zé");
        }

        return null;
    }

    /// <summary>
    /// Aguarda o WebView2 nativo da view e instala nele o repasse dos atalhos do PDV.
    /// </summary>
    private async Task HookViewShortcutsAsync(WebView view)
    {
        if (_shortcuts is null)
        {
            return;
        }

        try
        {
            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (view.Handler?.PlatformView is WebView2 nativeView)
                {
                    if (nativeView.CoreWebView2 is null)
                    {
                        await nativeView.EnsureCoreWebView2Async();
                    }

                    if (nativeView.CoreWebView2 is CoreWebView2 core)
                    {
                        await HookShortcutForwardingAsync(core);
                    }

                    return;
                }

                await Task.Delay(250);
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Atalhos do PDV nas abas");
        }
    }

    /// <summary>
    /// Repassa ao PDV os atalhos de teclado pressionados dentro do WebView, instalando o
    /// script de repasse uma única vez por CoreWebView2.
    /// </summary>
    private async Task HookShortcutForwardingAsync(CoreWebView2 core)
    {
        if (_shortcuts is null || !_shortcutCores.Add(core))
        {
            return;
        }

        try
        {
            core.WebMessageReceived += OnShortcutMessage;
            core.NavigationCompleted += async (_, _) =>
                await core.ExecuteScriptAsync(ShortcutForwardScript);

            // AddScript registra o atalho para os documentos futuros; ExecuteScript aplica o
            // mesmo código no documento já carregado.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ShortcutForwardScript);
            await core.ExecuteScriptAsync(ShortcutForwardScript);
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Atalhos do PDV nas abas");
        }
    }

    /// <summary>
    /// Regrava os cookies de sessão do Zé com validade de 7 dias, para que o login não
    /// se perca ao fechar o app.
    /// </summary>
    private async Task KeepZeCookiesAliveAsync(CoreWebView2 core)
    {
        if (_zeCookieBusy || !_zeLoaded)
        {
            return;
        }

        _zeCookieBusy = true;
        try
        {
            var json = await core.CallDevToolsProtocolMethodAsync("Network.getAllCookies", "{}");
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("cookies", out var cookies) ||
                cookies.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return;
            }

            var expires = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds();
            var kept = new List<string>();
            var otherDomains = new SortedSet<string>();

            foreach (var cookie in cookies.EnumerateArray())
            {
                if (!cookie.TryGetProperty("session", out var session) ||
                    session.ValueKind != System.Text.Json.JsonValueKind.True)
                {
                    continue;
                }

                var domain = cookie.GetProperty("domain").GetString() ?? "";
                var hostDomain = domain.TrimStart('.');
                if (!hostDomain.Equals("ze.delivery", StringComparison.OrdinalIgnoreCase) &&
                    !hostDomain.EndsWith(".ze.delivery", StringComparison.OrdinalIgnoreCase))
                {
                    if (!hostDomain.Contains("whatsapp", StringComparison.OrdinalIgnoreCase))
                    {
                        otherDomains.Add(hostDomain);
                    }

                    continue;
                }

                var name = cookie.GetProperty("name").GetString() ?? "";
                var path = cookie.TryGetProperty("path", out var pathEl) ? pathEl.GetString() ?? "/" : "/";
                var secure = cookie.TryGetProperty("secure", out var secureEl) && secureEl.ValueKind == System.Text.Json.JsonValueKind.True;

                var setParams = new Dictionary<string, object?>
                {
                    ["name"] = name,
                    ["value"] = cookie.GetProperty("value").GetString() ?? "",
                    ["path"] = path,
                    ["secure"] = secure,
                    ["httpOnly"] = cookie.TryGetProperty("httpOnly", out var httpOnlyEl) && httpOnlyEl.ValueKind == System.Text.Json.JsonValueKind.True,
                    ["expires"] = expires,
                };

                if (domain.StartsWith('.'))
                {
                    setParams["domain"] = domain;
                }
                else
                {
                    setParams["url"] = $"{(secure ? "https://" : "http://")}{hostDomain}{path}";
                }

                if (cookie.TryGetProperty("sameSite", out var sameSiteEl) && sameSiteEl.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    setParams["sameSite"] = sameSiteEl.GetString();
                }

                await core.CallDevToolsProtocolMethodAsync("Network.setCookie", System.Text.Json.JsonSerializer.Serialize(setParams));
                kept.Add($"{domain} {name}");
            }

            // Registra uma vez no Diagnóstico os cookies de sessão mantidos e os outros
            // domínios com cookie de sessão que não estão sendo mantidos.
            if (!_zeCookieDiagnosed && (kept.Count == 0 ? ++_zeCookieTicks >= 9 : true))
            {
                _zeCookieDiagnosed = true;
                AppErrorLog.Write(
                    new InvalidOperationException(
                        $"Cookies de sessão do Zé mantidos: {(kept.Count > 0 ? string.Join(", ", kept) : "nenhum")}" +
                        $" | outros domínios com cookie de sessão: {(otherDomains.Count > 0 ? string.Join(", ", otherDomains) : "nenhum")}"),
                    "Diagnóstico do login do Zé");
            }
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Manter o login do Zé");
        }
        finally
        {
            _zeCookieBusy = false;
        }
    }
#endif
}
