using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
#if WINDOWS
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using AutomationWorker;
#endif
namespace FenviBex
{
    public partial class MainPage : ContentPage
    {
        private static readonly string[] ZeMotivosNovos = ["Dificuldade de encontrar cliente", "Dúvida sobre o endereço"];
        private static readonly string ZeContatoBox =
            "var tits=" + JsonSerializer.Serialize(new[] { "Dados para contato", "Contato com cliente" }) +
            ";var labs=" + JsonSerializer.Serialize(new[] { "Ligue para", "Número do cliente" }) +
            ";var t=null;for(var q=0;q<tits.length&&!t;q++)t=leaf(tits[q]);var c=t;var lab='';for(var k=0;c&&k<12;k++,c=up(c)){var tx=c.textContent||'';lab=labs.filter(function(l){return tx.indexOf(l)>=0;})[0]||'';if(lab)break;}";
        private static readonly Regex SupportCommand = new("^(?:[^:]{1,40}:\\s*)?suporte[\\s:,.\\-]*(?<q>.{2,60})$", RegexOptions.Compiled);

        private async Task<string> BuildSupportReplyAsync(string query)
        {
            var asNumber = Regex.IsMatch(query.Trim(), "^\\d[\\d\\s.\\-]{4,}\\d$");
            var words = Norm(query)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(word => !word.All(char.IsDigit))
                .ToArray();
            if (!asNumber && words.Length == 0) return $"Não achei pedido em aberto para \"{query}\".";

            List<ZeOrderView> SearchZeOrders(List<ZeOrderView> list) => asNumber
                ? list.Where(order => OnlyDigits(order.Number).EndsWith(OnlyDigits(query))).ToList()
                : list.Where(order => words.All(word => (" " + Norm(order.Name) + " ").Contains(" " + word))).ToList();

            var status = await MainThread.InvokeOnMainThreadAsync(() => RefreshZeOrdersAsync());
            var orders = _zeOrders.Select(ToOrderView).ToList();
            var matches = SearchZeOrders(orders);
            if (matches.Count == 0 && status != "nopage" && status != "nohook")
            {
                status = await MainThread.InvokeOnMainThreadAsync(() => RefreshZeOrdersAsync());
                orders = _zeOrders.Select(ToOrderView).ToList();
                matches = SearchZeOrders(orders);
            }

            if (status == "nopage") return "Não consegui ler a lista do Zé: o portal não está carregado no PDV. Abra a aba Zé Delivery e tente de novo.";
            if (status == "nohook") return "Não consegui ler a lista do Zé: a página do portal ainda não foi preparada. Abra a aba Zé Delivery, recarregue a página e tente de novo.";
            if (status == "nodata" && orders.Count == 0) return "Não consegui ler a lista do Zé: o portal ainda não enviou os pedidos. Abra a aba Zé Delivery (tela Pendentes), aguarde carregar e tente de novo.";
            if (orders.Count == 0) return "O Zé não tem pedidos abertos agora.";
            if (matches.Count == 0) return $"Não achei pedido em aberto para \"{query}\".";
            if (matches.Count > 1)
            {
                var lines = matches.Take(5).Select(order => $"{FormatOrderNumber(order.Number)} - {order.Name} - {order.Address}");
                return "Achei mais de um pedido para \"" + query + "\". Mande: suporte <número do pedido>\n" + string.Join("\n", lines);
            }

            var found = matches[0];
            var phone = found.Phone;
            var phoneError = "";
            if (phone.Length == 0 && !_zePhones.TryGetValue(found.Number, out phone!)) phone = "";
            if (phone.Length == 0)
            {
                var firstName = found.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                (phone, phoneError) = await ZeFetchContactPhoneAsync(found.Number, firstName);
                if (phone.Length > 0) _zePhones[found.Number] = phone;
            }
            var reply = new System.Text.StringBuilder();
            reply.AppendLine("Pedido: " + FormatOrderNumber(found.Number));
            reply.AppendLine("Nome: " + found.Name);
            reply.AppendLine(phone.Length > 0 ? "Telefone: " + phone : "Telefone: não consegui obter (" + phoneError + ")");
            reply.Append("Endereço: " + (found.Address.Length > 0 ? found.Address : "não informado"));
            return reply.ToString();
        }

        private static bool SameChat(IEnumerable<string> headerTexts, string title)
            => headerTexts.Any(text => Norm(text) == Norm(title));

        private static IReadOnlyList<string> ParseList(string json)
        {
            try { return JsonSerializer.Deserialize<List<string>>(json) ?? []; }
            catch (JsonException) { return []; }
        }

#if WINDOWS
        private async Task<bool> OpenChatByTitleAsync(CoreWebView2 core, string title)
        {
            for (var attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) await Task.Delay(350 * attempt);
                var labelsRaw = await core.ExecuteScriptAsync(
                    "(function(){var texts=[];var seen={};var lefts=document.querySelectorAll('#side [role=\"listbox\"] [role=\"option\"]');for(var i=0;i<lefts.length;i++){var line=lefts[i];var span=line.querySelector('[aria-label] span[title]')||line.querySelector('span[title]');if(!span)continue;var name=(span.getAttribute('title')||'').trim();if(name.length<2||seen[name])continue;seen[name]=1;line.setAttribute('data-pdv-open',0);texts.push(name);}return JSON.stringify(texts);})()");
                var labels = ParseList(JsonSerializer.Deserialize<string>(labelsRaw) ?? "");
                if (!labels.Contains(title, StringComparer.OrdinalIgnoreCase)) continue;

                var result = await core.ExecuteScriptAsync(
                    "(function(){var want=" + Js(title) + ";var lefts=document.querySelectorAll('#side [role=\"listbox\"] [role=\"option\"]');for(var i=0;i<lefts.length;i++){var line=lefts[i];var span=line.querySelector('[aria-label] span[title]')||line.querySelector('span[title]');if(!span)continue;if((span.getAttribute('title')||'').trim()!==want)continue;line.querySelector('div[tabindex=\"-1\"]').click();return 1;}return 0;})()");
                if (result == "1")
                {
                    await Task.Delay(600);
                    var titleRaw = await core.ExecuteScriptAsync("(function(){var t=document.querySelector('#main header');return JSON.stringify(t?t.innerText:'');})()");
                    var headerText = JsonSerializer.Deserialize<string>(titleRaw) ?? "";
                    return headerText.Split('\n').Any(line => Norm(line) == Norm(title));
                }
            }
            return false;
        }
#endif

        private async Task<string> ReplyToChatAsync(string title, string text)
        {
            await _sendGate.WaitAsync();
            try
            {
                return await MainThread.InvokeOnMainThreadAsync(async () =>
                {
#if WINDOWS
                    if (!_whatsAppLoaded) return "WhatsApp não carregado";
                    if (_core is null && !await TryHookTitleAsync()) return "gancho do WhatsApp não conectou";
                    var core = _core;
                    if (core is null) return "WebView2 indisponível";
                    for (var attempt = 0; attempt < 2; attempt++)
                    {
                        if (attempt > 0) await Task.Delay(800);
                        if (!await OpenChatByTitleAsync(core, title)) continue;
                        await Task.Delay(400);
                        var sendResult = await core.ExecuteScriptAsync(
                            "(function(){var download=Array.from(document.querySelectorAll('button,[role=\"button\"]')).find(function(el){var s=[el.getAttribute('aria-label')||'',el.getAttribute('title')||'',el.innerText||''].join(' ').toLowerCase();return s.indexOf('baixar aplicativo')>=0||s.indexOf('download')>=0;});if(download&&download.getBoundingClientRect().width>0)return 'dialog';var main=document.querySelector('#main');if(!main)return 'sem-main';var input=main.querySelector('[contenteditable=\"true\"]');if(!input||input.closest('[aria-modal=\"true\"]'))return 'sem-input';input.focus();document.execCommand('insertText',false," + Js(text) + ");return 'ok';})()");
                        if (sendResult != "\"ok\"") continue;
                        var sent = await WaitUntilAsync(async () =>
                        {
                            var state = await core.ExecuteScriptAsync(
                                "(function(){var input=document.querySelector('#main [contenteditable=\"true\"]');var text=input?input.innerText.trim():'';var html=(input?input.innerHTML:'').toLowerCase();return JSON.stringify(!text||html.indexOf('position: absolute')>=0||!!document.querySelector('#main button[aria-label*=\"gravar\"],#main button[aria-label*=\"voice\"],#main [data-icon=\"ptt\"]'));})()");
                            return JsonSerializer.Deserialize<string>(state) == "true";
                        }, AutomationTimings.SendConfirmTimeoutMs, 250);
                        if (sent) return "enviado";
                        return "digitado (envio não confirmado)";
                    }
#endif
                    return "erro ao responder";
                });
            }
            catch (Exception e)
            {
                LogOnce(e, "Resposta de suporte no WhatsApp");
                return "erro ao responder";
            }
            finally { _sendGate.Release(); }
        }

        private void InitializeComponent()
        {
            BackgroundColor = Colors.White;

            PdvWebView = new BlazorWebView { HostPage = "wwwroot/index.html" };
            PdvWebView.BlazorWebViewInitialized += OnPdvWebViewInitialized;
            PdvWebView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Components.Main) });

            WhatsAppView = new Microsoft.Maui.Controls.WebView
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 320,
                HeightRequest = 240,
                BackgroundColor = Colors.White
            };
            WhatsAppView.Navigating += OnWhatsAppNavigating;

            ZeDeliveryView = new Microsoft.Maui.Controls.WebView
            {
                IsVisible = false,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 320,
                HeightRequest = 240,
                BackgroundColor = Colors.White
            };

            RetaguardaView = new Microsoft.Maui.Controls.WebView
            {
                IsVisible = false,
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 320,
                HeightRequest = 240,
                BackgroundColor = Colors.White
            };

            Content = new Grid
            {
                Children = { PdvWebView, WhatsAppView, ZeDeliveryView, RetaguardaView }
            };
        }
#if WINDOWS
        private static string ReadChatText(string name, JsonElement r)
        {
            return r.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                ? (value.GetString() ?? "").Trim() : "";
        }

        private static string ReadOrderPath(string[] path, JsonElement order)
        {
            var current = order;
            foreach (var key in path)
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(key, out current)) return "";
            return current.ValueKind switch { JsonValueKind.String => current.GetString() ?? "", JsonValueKind.Number => current.GetRawText(), _ => "" };
        }

        private static readonly HashSet<string> _zeGqlLogged = new();

        private async Task<WhatsAppChat?> ReadChatInfoAsync()
        {
            if (!_whatsAppLoaded) return null;
            if (_core is null && !await TryHookTitleAsync()) return null;
            var core = _core;
            if (core is null) return null;
            var raw = await core.ExecuteScriptAsync(ReadChatScript);
            using var doc = JsonDocument.Parse(JsonSerializer.Deserialize<string>(raw) ?? "");
            var r = doc.RootElement;
            if (!r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True) return null;
            return new WhatsAppChat(
                ReadChatText("name", r),
                ReadChatText("phone", r),
                r.TryGetProperty("group", out var group) && group.ValueKind == JsonValueKind.True);
        }
#endif

        private sealed record ZeOrderView(string Number, string Name, string Phone, string Address);
    }
}
