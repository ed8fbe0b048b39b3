/*
 * Drives embedded WebView2 pages by injecting scripts and sending DevTools input events. It finds
 * and clicks a chat row by its title, presses Enter or Escape, and restores a saved
 * delivery-portal session once. It also pulls an order list that an injected page hook keeps on
 * window. ReadZeOrdersAsync caches those orders as cloned JSON in _zeOrders with a time in
 * _zeOrdersAt. RefreshZeOrdersAsync first asks the hook to reload and waits for the hook's stamp
 * to change. Results come back as the status strings "nopage", "nohook", "nodata" or "ok".
 */
using MySqlConnector;
using System.Text.Json;
using Microsoft.Maui.Storage;
using FenviBex.Models;
using Microsoft.Maui.Graphics;
using Microsoft.Web.WebView2.Core;
using FenviBex.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using MauiPage = Microsoft.Maui.Controls.Page;


namespace FenviBex;

public partial class MainPage : ContentPage
{
    private async Task<bool> ClickChatRowAsync(CoreWebView2 core, string title)
    {
        // Titles are compared after removing accents, collapsing whitespace and lowercasing, so
        // "Joao  Silva" matches "João Silva". The script returns '' when no title matches.
        // Otherwise it scrolls the row into view, then returns a point at the row's vertical
        // middle, at most 120px right of its left edge.
        var js =
            "(function(t){var norm=function(s){return String(s||'').normalize('NFD').replace(/[\\u0300-\\u036f]/g,'').replace(/\\s+/g,' ').trim().toLowerCase();};" +
            "var side=document.querySelector('#pane-side')||document.querySelector('#side')||document;" +
            "var s=[].slice.call(side.querySelectorAll('span[title]')).filter(function(x){return norm(x.getAttribute('title'))===norm(t);})[0];" +
            "if(!s)return '';var row=s.closest('[role=\"listitem\"],[role=\"row\"],[role=\"gridcell\"]')||s;row.scrollIntoView({block:'center'});" +
            "var r=row.getBoundingClientRect();return JSON.stringify({x:Math.round(r.left+Math.min(r.width/2,120)),y:Math.round(r.top+r.height/2)});})(" + Js(title) + ")";
        var raw = Decode(await core.ExecuteScriptAsync(js));
        // The && skips the wait when the click fails. Success also needs the open chat to show the
        // title within 6 s, polled every 250 ms.
        return await ClickPositionAsync(core, raw) && await WaitUntilAsync(() => OpenChatHasTitleAsync(core, title), 6000, 250);
    }
    private async Task ZeKeyAsync(CoreWebView2 core, bool shift)
    {
        // In the DevTools modifier bitmask, 8 is Shift, so shift=true sends Shift+Enter.
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"modifiers\":" + (shift ? 8 : 0) + ",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13,\"text\":\"\\r\"}");
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"modifiers\":" + (shift ? 8 : 0) + ",\"key\":\"Enter\",\"code\":\"Enter\",\"windowsVirtualKeyCode\":13,\"nativeVirtualKeyCode\":13}");
    }
    private async Task ZeEscapeAsync(CoreWebView2 core)
    {
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyDown\",\"key\":\"Escape\",\"code\":\"Escape\",\"windowsVirtualKeyCode\":27,\"nativeVirtualKeyCode\":27}");
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", "{\"type\":\"keyUp\",\"key\":\"Escape\",\"code\":\"Escape\",\"windowsVirtualKeyCode\":27,\"nativeVirtualKeyCode\":27}");
    }
    private async Task EnsureZeSessionAsync(CoreWebView2 core)
    {
        // The flag is set before any await, so this runs at most once, even when the wait times
        // out or throws.
        if (!_zeSessionChecked)
        {
            _zeSessionChecked = true;
            try
            {
                // Polls every 400 ms for up to 20 s until a textarea or a login or not-found text
                // appears. Script errors count as not ready, and a timeout skips the restore.
                if (!await WaitUntilAsync(async () =>
                {
                    try
                    {
                        return (await core.ExecuteScriptAsync(
                                   "(function(){var t=(document.body&&document.body.innerText)||'';return document.querySelectorAll('textarea').length>0||/conectar|dispositivo|celular|P[aá]gina n[aã]o encontrada/i.test(t);})()"))
                            .IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
                    }
                    catch
                    {
                        return false;
                    }
                }, 20000, 400))
                    return;
                await Task.Delay(2000);
                // The restore runs only on the portal host and only when sessionStorage lacks
                // pocId. A saved entry that is missing, has no dados, or is 7 days old or more is
                // ignored. Otherwise its keys are copied into sessionStorage and location.replace
                // reloads the root.
                await core.ExecuteScriptAsync(
                    "(function(){try{if(location.host!=='seu.ze.delivery'||sessionStorage.getItem('pocId'))return;" +
                    "var c=JSON.parse(localStorage.getItem(" + Js(ZeSessionKey) + ")||'null');" +
                    "if(!c||!c.dados||Date.now()-c.em>=7*24*3600e3)return;" +
                    "for(var k in c.dados)sessionStorage.setItem(k,c.dados[k]);" +
                    "location.replace('/');}catch(e){}})()");
            }
            catch (Exception ex)
            {
                // Failures are logged through LogOnce and are not thrown to the caller.
                LogOnce(ex, "Sessão do Zé ao abrir");
            }
        }
    }
    private async Task<string> RefreshZeOrdersAsync()
    {
        var core = _zeCore ?? await GetZeDeliveryCoreAsync();
        if (core == null || !_zeLoaded)
            return "nopage";
        // The script starts __zeRefresh without awaiting it and swallows any rejection. It returns
        // the old __zeOrdersAt as text, for example "0", or '' when the hook is absent.
        var beforeText = Decode(await core.ExecuteScriptAsync("(function(){if(!window.__zeRefresh)return '';var at=String(window.__zeOrdersAt||0);window.__zeRefresh().catch(function(){});return at;})()"));
        if (beforeText.Length > 0)
        {
            // Waits up to 5 s for the stamp to change. On timeout the orders stored so far are
            // read anyway.
            await WaitUntilAsync(async () => Decode(await core.ExecuteScriptAsync("(function(){return String(window.__zeOrdersAt||0);})()")) != beforeText, 5000, 250);
        }
        return await ReadZeOrdersAsync();
    }
    private async Task<string> ReadZeOrdersAsync()
    {
        var core = _zeCore ?? await GetZeDeliveryCoreAsync();
        if (core == null || !_zeLoaded)
            return "nopage";
        // Wrapping the list in {a:...} lets a missing list arrive as null, which is reported as
        // "nodata", while '' means no hook.
        var js = "(function(){return window.__zeHook?JSON.stringify({a:window.__zeOrders||null}):'';})()";
        var raw = Decode(await core.ExecuteScriptAsync(js));
        if (raw.Length == 0)
            return "nohook";
        using var doc = JsonDocument.Parse(raw);
        if (!doc.RootElement.TryGetProperty("a", out var orders) || orders.ValueKind != JsonValueKind.Array)
            return "nodata";
        // Clone keeps each element valid after the using disposes doc.
        _zeOrders = orders.EnumerateArray().Select(item => item.Clone()).ToList();
        _zeOrdersAt = DateTime.Now;
        return "ok";
    }
}
