/*
 * Drives the WhatsApp Web page hosted in the page's WebView2 core to send a text message or attach
 * a file, returning Portuguese status strings where an empty string means success. Both public
 * entry points resolve the current MainPage and require `_whatsAppLoaded` and a core, calling
 * `TryHookTitleAsync` once if the core is missing. They then script the page with
 * `ExecuteScriptAsync`, using fixed delays and polling loops. Exceptions other than cancellation
 * come back as their message text. Two helpers forward shortcuts into the page and send a mouse
 * click through the DevTools protocol.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;

namespace FenviBex;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The caller must treat an empty result as sent. Any other value is a reason to show the user.
    /// </summary>
    public static async Task<string> OpenWhatsAppMessageAsync(string phone, string text)
    {
        // The type pattern also fails when `Current` is null, so an unset page returns the loading
        // message instead of throwing.
        if (Current is not MainPage page)
            return "o PDV ainda está carregando";

        try
        {
            if (!page._whatsAppLoaded)
                return "o WhatsApp não está ativo neste PDV";

            // Se o core ainda não foi capturado nessa aba, tenta pegar na hora.
            if (page._core is null)
                await page.TryHookTitleAsync();

            var core = page._core;
            if (core is null)
                return "o WhatsApp ainda está carregando";

            try
            {
                var loaded = new TaskCompletionSource<bool>();
                // A named local function gives one delegate instance, so the `finally` block can
                // unsubscribe exactly this handler.
                void OnLoaded(CoreWebView2 sender, CoreWebView2NavigationCompletedEventArgs e) => loaded.TrySetResult(e.IsSuccess);

                try
                {
                    // Memory is raised to Normal only while sending. The outer `finally` restores
                    // the page's chosen mode on every exit path.
                    core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;

                    core.NavigationCompleted += OnLoaded;
                    core.Navigate("https://web.whatsapp.com/send?phone=" + phone);

                    // The wait ends as soon as navigation completes or after 30 seconds, whichever
                    // comes first. It does not wait for the chat to be usable; the probe loop
                    // below handles that.
                    if (await Task.WhenAny(loaded.Task, Task.Delay(30000)) != loaded.Task)
                        return "o WhatsApp demorou para abrir";
                }
                finally
                {
                    // Unsubscribing even on timeout or exception stops later navigations from
                    // calling into this finished send.
                    core.NavigationCompleted -= OnLoaded;
                }

                var typed = false;
                // The loop allows at most 80 probes, with a 500 ms pause between misses, so about
                // 40 seconds in total. A "qr" state is only reported after attempt 20, which gives
                // roughly 10 seconds of grace while the page is still loading.
                for (var attempt = 0; attempt < 80 && !typed; attempt++)
                {
                    var state = await core.ExecuteScriptAsync(ProbeScript);
                    // The result is JSON text, so these are substring checks. "composer" wins
                    // whenever it appears.
                    if (state.Contains("composer"))
                        typed = true;
                    else if (state.Contains("invalid"))
                        return "número sem WhatsApp ou inválido";
                    else if (attempt > 20 && state.Contains("qr"))
                        return "WhatsApp desconectado: leia o QR Code na aba WhatsApp";
                    else
                        await Task.Delay(500);
                }

                if (!typed)
                    return "a conversa não abriu a tempo";

                await Task.Delay(400);
                if (!await InsertTextIntoWhatsAppAsync(core, text))
                    return "não achei a caixa de mensagem";

                await Task.Delay(250);

                await PressEnterAsync(core, native: false);

                await Task.Delay(900);
                var sent = await core.ExecuteScriptAsync(ComposerLengthScript);
                // A string result from `ExecuteScriptAsync` arrives JSON-quoted, so the quotes are
                // trimmed first. For example, `"0"` becomes `0`.
                var length = sent.Trim('"');

                // A length of 0 or -1 counts as success.
                return length == "0" || length == "-1" ? "" : "a mensagem não foi enviada";
            }
            finally
            {
                page.SetBrowserMemoryMode(page._lowMemory);
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            return ex.Message;
        }
    }

    public static async Task<string> AttachWhatsAppFileAsync(string phone, string path)
    {
        if (Current is not MainPage page)
            return "o PDV ainda está carregando";

        try
        {
            if (!page._whatsAppLoaded)
                return "o WhatsApp não está ativo neste PDV";

            if (page._core is null)
                await page.TryHookTitleAsync();

            var core = page._core;
            if (core is null)
                return "o WhatsApp ainda está carregando";

            // A single probe is taken. The customer's chat must already be open, because nothing
            // here navigates to it.
            var state = await core.ExecuteScriptAsync(ProbeScript);

            if (state.Contains("qr"))
                return "WhatsApp desconectado: leia o QR Code na aba WhatsApp";
            if (!state.Contains("composer"))
                return "abra a conversa do cliente no WhatsApp";

            // O WhatsApp descarta o drop quando o WebView está sem foco de teclado;
            // como quem usa o botão é o PDV, foca a aba antes de forçar o evento.
            page.WhatsAppView.Focus();
            await core.ExecuteScriptAsync(FocusComposerScript);

            // The whole file is loaded into memory. `JsonSerializer.Serialize` turns the base64
            // text and the file name into quoted, escaped JavaScript string literals.
            var base64 = Convert.ToBase64String(File.ReadAllBytes(path));
            var fileName = Path.GetFileName(path);
            // The script creates a File typed as PDF. It fires `dragenter` and `dragover` at the
            // centre of `#main`, then stores the drop state in `window.__pdvAttach` for the later
            // scripts. `before` is the split length of the page text on the name without ".pdf".
            // For example, "nota" appearing twice gives 3.
            var dropped = await core.ExecuteScriptAsync(
                "(function(b64,name){\n" +
                "  try{\n" +
                "    var bin=atob(b64),bytes=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);\n" +
                "    var file=new File([bytes],name,{type:'application/pdf',lastModified:Date.now()});\n" +
                "    var main=document.querySelector('#main');if(!main)return 'nochat';\n" +
                "    var r=main.getBoundingClientRect(),x=r.left+r.width/2,y=r.top+r.height/2;\n" +
                "    var base=name.replace(/\\.pdf$/i,''),text=document.body.innerText||'';\n" +
                "    var dt=new DataTransfer();dt.items.add(file);\n" +
                "    var target=document.elementFromPoint(x,y)||main;\n" +
                "    window.__pdvAttach={file:file,name:name,x:x,y:y,before:text.split(base).length,start:target};\n" +
                "    ['dragenter','dragover'].forEach(function(t){target.dispatchEvent(new DragEvent(t,{bubbles:true,cancelable:true,composed:true,clientX:x,clientY:y,dataTransfer:dt}));});\n" +
                "    return 'ok';\n" +
                "  }catch(e){return 'erro:'+e.message;}\n" +
                "})(" + JsonSerializer.Serialize(base64) + "," + JsonSerializer.Serialize(fileName) + ")");
            if (dropped.Contains("nochat"))
                return "abra a conversa do cliente no WhatsApp";
            if (!dropped.Contains("ok"))
                return "o WhatsApp não aceitou o arquivo (" + dropped.Trim('"') + ")";

            // O WhatsApp lê o arquivo de forma assíncrona: espera alguns segundos
            // até ele sinalizar que está pronto para concluir o drop.
            var untilRetry = DateTime.UtcNow.AddSeconds(4);

            await Task.Delay(200);
            // The page is polled every 150 ms. When the deadline passes without "ready", the code
            // still goes on to finish the drop.
            while (DateTime.UtcNow < untilRetry)
            {
                if ((await core.ExecuteScriptAsync(DropReadyScript)).Contains("ready"))
                    break;

                await Task.Delay(150);
            }

            await Task.Delay(150);
            await core.ExecuteScriptAsync(DropFinishScript);

            // The preview gets 8 seconds to appear. If it does not, the paste fallback gets
            // another 5 seconds.
            if (await WaitForWhatsAppPreviewAsync(core, TimeSpan.FromSeconds(8)))
                return "";

            // Caminho de fallback: cola o arquivo na caixa de mensagem.
            if ((await core.ExecuteScriptAsync(PasteFileScript)).Contains("ok")
                && await WaitForWhatsAppPreviewAsync(core, TimeSpan.FromSeconds(5)))
                return "";

            return "o WhatsApp não abriu a prévia do arquivo";
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// The script is re-injected after every navigation through the handler, and once right away
    /// for the current page. Neither call is awaited. Each call to this method adds another
    /// handler.
    /// </summary>
    private void InstallShortcutForwardingAsync()
    {
        var core = _core;
        if (core is null)
            return;

        core.NavigationCompleted += (_, _) => core.ExecuteScriptAsync(ShortcutForwardScript);
        core.ExecuteScriptAsync(ShortcutForwardScript);
    }

    private static async Task ClickAtAsync(double x, double y, CoreWebView2 core)
    {
        // Invariant culture keeps '.' as the decimal separator so the JSON stays valid. "0.##"
        // rounds to two places, so 12.345 becomes "12.35" and 100.0 becomes "100".
        var px = x.ToString("0.##", CultureInfo.InvariantCulture);
        var py = y.ToString("0.##", CultureInfo.InvariantCulture);

        // Move, press, a 60 ms pause, then release, which matches the order of events in a real
        // left click.
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            "{\"type\":\"mouseMoved\",\"x\":" + px + ",\"y\":" + py + "}");
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            "{\"type\":\"mousePressed\",\"x\":" + px + ",\"y\":" + py + ",\"button\":\"left\",\"clickCount\":1}");
        await Task.Delay(60);
        await core.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
            "{\"type\":\"mouseReleased\",\"x\":" + px + ",\"y\":" + py + ",\"button\":\"left\",\"clickCount\":1}");
    }
}
