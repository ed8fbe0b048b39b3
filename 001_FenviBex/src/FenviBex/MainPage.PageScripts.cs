/*
 * Polls the WhatsApp Web page inside a WebView2 for chats that should get an automatic support
 * reply, and holds helpers that attach to the underlying CoreWebView2, type text into the
 * composer, wait for an attachment preview and fetch a customer phone number through an in-page
 * GraphQL hook. SupportRoundAsync needs _core, which TryHookTitleAsync sets once the attach
 * succeeds. Each round compares every chat row with per-title state kept between rounds to spot
 * new activity. While _supportBaseline is false a round only records that state, and queued
 * requests go to HandleSupportAsync only after all state is updated.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;

namespace FenviBex;

public partial class MainPage : ContentPage
{
    private async Task SupportRoundAsync()
    {
        // Skips the round while an earlier one is still running, before WhatsApp has loaded, or
        // when the delivery settings are null or have support off; the finally block clears
        // _supportBusy so an exception cannot block later rounds.
        if (_supportBusy || !_whatsAppLoaded || _zeDelivery is not { SupportEnabled: true })
            return;

        _supportBusy = true;
        try
        {
            // Attaches to the WebView on demand, and the local copy below still ends the round if
            // that attach failed.
            if (_core is null)
                await TryHookTitleAsync();

            var core = _core;
            if (core is null)
                return;

            var chatsRaw = Decode(await core.ExecuteScriptAsync(ChatRowsScript));
            // An empty decoded chat list ends the round before any state changes, so the baseline
            // and open-chat tracking survive a failed read.
            if (chatsRaw.Length == 0)
                return;

            var headerRaw = await core.ExecuteScriptAsync(ChatHeaderScript);
            var header = ParseList(Decode(headerRaw));
            var incomingRaw = Decode(await core.ExecuteScriptAsync(LastIncomingScript));

            // id e texto da última mensagem recebida
            string incomingId = "";
            string incomingText = "";
            if (incomingRaw.Length > 0)
            {
                using var mdoc = JsonDocument.Parse(incomingRaw);
                incomingId = mdoc.RootElement.GetProperty("id").GetString() ?? "";
                incomingText = mdoc.RootElement.GetProperty("text").GetString() ?? "";
            }

            var requests = new List<(string chat, string text)>();

            using var doc = JsonDocument.Parse(chatsRaw);
            var openNow = !_supportBaseline;
            // The open chat is the first row whose title appears in the header list; with rows
            // "A", "B", "C" and a header containing "B" it is "B", and with no match it is "".
            var openTitle = doc.RootElement.EnumerateArray().Select(row => row.GetProperty("title").GetString() ?? "").FirstOrDefault(header.Contains) ?? "";
            // True only when the same chat stayed open since the last round and both the current
            // and the remembered incoming ids are non-empty; the loop then skips that chat, so it
            // cannot be queued twice.
            var directMessage = openTitle.Length > 0 && incomingId.Length > 0 && openTitle == _supportOpenTitle && _supportLastId.Length > 0;

            // Cliente respondendo dentro da conversa aberta: envia pela última mensagem
            // recebida, sem depender do sinal de não lido da lista.
            if (directMessage && !openNow && incomingId != _supportLastId)
                AddSupportRequest(requests, openTitle, incomingText);

            foreach (var row in doc.RootElement.EnumerateArray())
            {
                var title = row.GetProperty("title").GetString() ?? "";
                var preview = row.GetProperty("preview").GetString() ?? "";
                var outgoing = row.GetProperty("outgoing").GetBoolean();
                // A missing or non-numeric unread field counts as 0.
                var unread = row.TryGetProperty("unread", out var u) && u.ValueKind == JsonValueKind.Number ? u.GetInt32() : 0;
                // Não dispara a resposta rápida em indicadores transitórios (cliente digitando/gravando).
                if (Regex.IsMatch(Norm(preview), "digitando|gravando|typing|recording"))
                    continue;

                // The old snapshot is read before being overwritten. Every row that is not a
                // typing or recording indicator is stored here, including outgoing, baseline and
                // open-chat rows.
                var hasPrevious = _supportPreviews.TryGetValue(title, out var previous);
                _supportPreviews[title] = (preview, unread);

                if (outgoing)
                {
                    // Resposta do atendente na conversa: libera envio para este contato.
                    _supportHandled.Remove(title);
                    continue;
                }

                // Abertura da app: não envia nada. Marca todos os contatos como "já vistos"
                // (linha de base) para que apenas mensagens NOVAS disparem depois.
                if (openNow)
                    continue;

                var isOpen = directMessage && title == openTitle;
                if (isOpen)
                    continue;

                // With a stored ("oi", 1) and a current ("oi", 2) the unread count rose; with a
                // stored ("oi", 0), a current ("tudo bem", 0) and a handled preview of "oi", the
                // text changed to something not yet answered. A title seen for the first time
                // counts as changed.
                var newUnread = hasPrevious && unread > previous.unread;
                var changed = !hasPrevious || previous.preview != preview;
                _supportHandled.TryGetValue(title, out var answered);
                var newActivity = newUnread || (changed && answered != preview);
                if (!newActivity)
                    continue;

                // The preview is marked as handled only when AddSupportRequest accepts the
                // request.
                if (!AddSupportRequest(requests, title, preview))
                    continue;

                _supportHandled[title] = preview;
            }

            // Open chat, last id and baseline are saved before any reply is sent, and the baseline
            // is set only once a round has actually seen rows.
            _supportOpenTitle = openTitle;
            _supportLastId = incomingId;
            if (doc.RootElement.GetArrayLength() > 0)
                _supportBaseline = true;

            foreach (var request in requests)
                await HandleSupportAsync(request.chat, request.text);
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Leitura de pedidos de suporte no WhatsApp");
        }
        finally
        {
            _supportBusy = false;
        }
    }
}

// Liga o evento DocumentTitleChanged do WhatsApp Web e sincroniza o aviso de pedido
// com o título atual.
public partial class MainPage
{
    /// <summary>
    /// Returns true at once when already hooked. It returns false when the MAUI handler has no
    /// native WinUI WebView2 yet, so the caller can retry later.
    /// </summary>
    private async Task<bool> TryHookTitleAsync()
    {
        if (_titleHooked)
            return true;

        try
        {
            var native = ((VisualElement)WhatsAppView).Handler?.PlatformView;
            if (native is not Microsoft.UI.Xaml.Controls.WebView2 wv)
                return false;

            if (wv.CoreWebView2 is null)
                await wv.EnsureCoreWebView2Async();

            var core = wv.CoreWebView2;
            if (core is null)
                return false;

            // If either of these awaits throws, _titleHooked stays false and nothing is subscribed
            // yet, so a later call starts over.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(NoLeaveDialogScript);
            await HookShortcutForwardingAsync(core);

            // The handler runs OnWhatsAppTitle on the main thread.
            core.DocumentTitleChanged += (s, _) =>
                MainThread.BeginInvokeOnMainThread(() => OnWhatsAppTitle(core.DocumentTitle));

            _core = core;
            _titleHooked = true;
            SetBrowserMemoryMode(_lowMemory);
            // The event fires only on later title changes, so the current title is applied once
            // right away.
            OnWhatsAppTitle(core.DocumentTitle);
            return true;
        }
        catch (Exception ex)
        {
            LogOnce(ex, "Leitura do título do WhatsApp");
            return false;
        }
    }

    /// <summary>
    /// Returns false when the focus script's result lacks "ok|". Carriage returns are dropped and a
    /// PressEnterAsync(core, true) call goes between lines; "a\r\n\nb" becomes "a", "", "b", so "a"
    /// is inserted, then two Enter calls, then "b".
    /// </summary>
    private static async Task<bool> InsertTextIntoWhatsAppAsync(CoreWebView2 core, string text)
    {
        if (!(await core.ExecuteScriptAsync(FocusComposerScript)).Contains("ok|"))
            return false;

        var lines = text.Replace("\r", "").Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
                await PressEnterAsync(core, true);

            if (lines[i].Length > 0)
                await core.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text = lines[i] }));
        }

        return true;
    }

    /// <summary>
    /// Each check waits 250 ms first, so a one-second limit allows about four checks and a zero
    /// limit none.
    /// </summary>
    private static async Task<bool> WaitForWhatsAppPreviewAsync(CoreWebView2 core, TimeSpan limit)
    {
        var end = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < end)
        {
            await Task.Delay(250);
            if ((await core.ExecuteScriptAsync(AttachPreviewScript)).Contains("preview"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Needs window.__zeGql on the page, otherwise it returns "". Results are read back from
    /// window.__zeGqlRes under the same id through WaitUntilAsync (arguments 8000 and 200), and the
    /// read script deletes the entry so each result is taken once.
    /// </summary>
    private static async Task<string> ReadZeCustomerPhoneAsync(CoreWebView2 core, string number)
    {
        try
        {
            // The "N" format gives 32 hex digits with no dashes, the key that pairs this request
            // with its result entry.
            var id = Guid.NewGuid().ToString("N");
            var variables = JsonSerializer.Serialize(new
            {
                orderNumber = OnlyDigits(number),
                contactReason = new
                {
                    category = "REASON_CATEGORY_DELIVERY_PROBLEM",
                    item = "REASON_ITEM_DELIVERY_DOES_NOT_FIND_THE_CUSTOMER",
                    comment = ""
                }
            });
            var start = await core.ExecuteScriptAsync($"(function(){{if(!window.__zeGql)return '';window.__zeGql({Js(id)},'sellerGetCustomerPhoneNumber',{Js(ZePhoneMutation)},{variables});return '1';}})()");
            if (Decode(start) != "1")
                return "";

            string result = "";
            await WaitUntilAsync(async () =>
            {
                result = Decode(await core.ExecuteScriptAsync($"(function(){{var r=window.__zeGqlRes||{{}},o=r[{Js(id)}];delete r[{Js(id)}];return o?JSON.stringify(o):'';}})()"));
                return result.Length > 0;
            }, 8000, 200);
            if (result.Length == 0)
                return "";

            using var doc = JsonDocument.Parse(result);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return "";

            if (!root.TryGetProperty("json", out var json) ||
                !json.TryGetProperty("data", out var data) ||
                data.ValueKind != JsonValueKind.Object ||
                !data.TryGetProperty("getCustomerPhoneNumber", out var phone) ||
                phone.ValueKind != JsonValueKind.Object ||
                !phone.TryGetProperty("phoneNumber", out var value) ||
                value.ValueKind != JsonValueKind.String)
                return "";

            var digits = OnlyDigits(value.GetString());
            // A 12- or 13-digit number starting with 55 loses that prefix. "5511912345678" becomes
            // "11912345678" and then "+55 (11) 91234-5678", and "1133334444" becomes "+55 (11)
            // 3333-4444". Any other length gives "".
            if (digits.Length is 12 or 13 && digits.StartsWith("55"))
                digits = digits[2..];

            return digits.Length is < 10 or > 11
                ? ""
                : $"+55 ({digits[..2]}) {digits[2..^4]}-{digits[^4..]}";
        }
        catch (Exception ex)
        {
            // Every failure, thrown or not, reaches the caller as "".
            AppErrorLog.Write(ex, "Telefone direto do Zé");
            return "";
        }
    }

    /// <summary>
    /// Wraps body with ZeScript, runs it in the page and returns the decoded result.
    /// </summary>
    private static async Task<string> ZeScriptAsync(CoreWebView2 core, string body)
    {
        return Decode(await core.ExecuteScriptAsync(ZeScript(body)));
    }
}
