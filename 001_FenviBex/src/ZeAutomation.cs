/*
 * Looks up a customer's phone number for a Zé order by running scripts in the portal's web view
 * and clicking on its page. It tries reads that need no clicks first: a phone already shown on the
 * order list, then the direct reader. Only if those fail does it work through the UI. It opens
 * Pendentes if needed, finds the order card by first name and order number, picks the contact
 * reason, confirms, and reads the phone from the contact box. Expected failures return an empty
 * phone with a Portuguese error message. The finally block closes dialogs, goes back if this call
 * navigated, and clears _zeAutomating.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Web.WebView2.Core;

namespace FenviBex;

public partial class MainPage : ContentPage
{
    // Busca o telefone do cliente de um pedido do Zé. Tenta primeiro o que já aparece na tela e, se não houver,
    // abre o cartão do pedido em Pendentes, escolhe o motivo do contato e lê o telefone exibido pelo portal.
    async Task<(string Phone, string Error)> ZeFetchContactPhoneAsync(string number, string firstName)
    {
        // The cached core is reused when set. A null core or _zeLoaded being false ends the call
        // before _zeAutomating is set.
        var core = _zeCore ?? await GetZeDeliveryCoreAsync();
        if (core == null || !_zeLoaded)
            return ("", "o portal do Zé não está carregado");

        // Only navigation done by this call is undone with history.back() in the finally block.
        var navigated = false;
        _zeAutomating = true;
        try
        {
            // An element with the view-phone-kanban id for the order digits is searched, including
            // its image alt texts, for a +55 number. The number is then reformatted, so digits
            // 5511987654321 become +55 (11) 98765-4321.
            var phone = await ZeScriptAsync(core, "var num=digits(" + Js(number) + ");var el=document.querySelector('[data-testid=\"view-phone-kanban-'+num+'\"],[id=\"view-phone-kanban-'+num+'\"]');if(!el)return '';var t=(el.textContent||'')+' '+[].map.call(el.querySelectorAll('img[alt]'),function(i){return i.alt;}).join(' ');var m=t.match(/\\+\\s*55\\D{0,3}\\d{2}\\D{0,3}\\d{4,5}\\D{0,3}\\d{4}/);if(!m)return '';var d=digits(m[0]).replace(/^55/,'');return '+55 ('+d.slice(0,2)+') '+d.slice(2,-4)+'-'+d.slice(-4);");
            // Finds a childless element that shows the order digits after an N. It climbs at most
            // eight ancestors and stops before body or any container holding more than one order
            // number. This keeps the phone found tied to this order. The fallback is a wa.me,
            // WhatsApp or tel: link holding 55 plus 10 or 11 digits.
            if (phone.Length == 0)
                phone = await ZeScriptAsync(core, "var num=digits(" + Js(number) + ");var many=function(n){return (txt(n).match(/N[º°o]\\s*\\d{3}\\s?\\d{3}\\s?\\d{3}/g)||[]).length>1;};var r=all().filter(function(e){return e.childElementCount===0&&digits(e.textContent)===num&&/N\\D?\\s*\\d/.test(e.textContent||'');})[0];if(!r)return '';for(var k=0;k<8;k++){var p=up(r);if(!p||p===document.body||many(p))break;r=p;}var t=txt(r);var m=t.match(/\\+\\s*55\\s*\\(?\\d{2}\\)?\\s*\\d{4,5}\\s*-?\\s*\\d{4}/)||t.match(/\\(\\d{2}\\)\\s*\\d{4,5}\\s*-?\\s*\\d{4}/);if(m)return m[0].replace(/\\s+/g,' ').trim();var a=[].map.call(r.querySelectorAll('a[href]'),function(x){return x.href;}).filter(function(h){return /wa\\.me|whatsapp|tel:/i.test(h);})[0];var w=a&&digits(decodeURIComponent(a)).match(/55\\d{10,11}/);return w?'+'+w[0]:'';");
            if (phone.Length > 0)
                return (phone, "");

            var direct = await ReadZeCustomerPhoneAsync(core, number);
            if (direct.Length > 0)
                return (direct, "");

            if (await ZeScriptAsync(core, "return location.pathname.indexOf('/poc-orders')===0?'1':'0';") != "1")
            {
                // Prefers a visible link whose path starts with /poc-orders. Otherwise it clicks
                // the closest link, button, role=button or list item around the Pendentes text.
                var menu = await ZeScriptAsync(core, "var a=[].slice.call(document.querySelectorAll('a[href]')).filter(function(x){try{return new URL(x.href,location.href).pathname.indexOf('/poc-orders')===0;}catch(e){return false;}});if(a.length&&vis(a[0]))return pos(a[0]);var c=leaf('Pendentes');if(!c)return '';return pos(c.closest('a,button,[role=\"button\"],li')||c);");
                if (!await ClickPositionAsync(core, menu))
                    return ("", "não achei o menu Pendentes no portal");
                navigated = true;
                if (!await WaitUntilAsync(async () => await ZeScriptAsync(core, "return location.pathname.indexOf('/poc-orders')===0?'1':'0';") == "1", 5000, 300))
                    return ("", "o portal não abriu a tela Pendentes");
                // The fixed pause gives the list time to render after the path has already
                // changed.
                await Task.Delay(2200);
            }

            var card = "";
            // Up to 12 tries, with a 700 ms pause after each miss.
            for (var attempt = 0; attempt < 12 && card.Length == 0; attempt++)
            {
                // Candidates are visible leaves, buttons or role=button elements. Their normalized
                // text must equal the first name, or contain it as a whole word with at most 20
                // extra characters. Shortest first, each climbs up to 30 ancestors to the first
                // one containing the order digits. It is accepted only if that ancestor holds at
                // most one order number. Failing that, one exact-name match is used, and two or
                // more give nothing.
                card = await ZeScriptAsync(core, "var num=digits(" + Js(number) + ");var nm=norm(" + Js(firstName) + ");var c=all().filter(function(e){if(!vis(e))return false;var t=norm(e.textContent);if(t!==nm&&!(t.length<=nm.length+20&&(' '+t+' ').indexOf(' '+nm+' ')>=0))return false;return e.childElementCount<=1||e.tagName==='BUTTON'||e.getAttribute('role')==='button';});c.sort(function(a,b){return norm(a.textContent).length-norm(b.textContent).length;});for(var i=0;i<c.length;i++){var n=c[i];for(var k=0;n&&k<30;k++,n=up(n)){var tx=txt(n);if(digits(tx).indexOf(num)>=0){if((tx.match(/N[º°o]\\s*\\d{3}\\s?\\d{3}\\s?\\d{3}/g)||[]).length<=1)return pos(c[i]);break;}}}var exact=c.filter(function(e){return norm(e.textContent)===nm;});return exact.length===1?pos(exact[0]):'';");
                if (card.Length == 0)
                    await Task.Delay(700);
            }
            if (card.Length == 0)
                return ("", "não achei o cartão do pedido " + FormatOrderNumber(number) + " na tela Pendentes");

            await ClickPositionAsync(core, card);
            // Either the direct option or the group heading showing counts as the dialog being
            // open.
            if (!await WaitUntilAsync(async () =>
                    (await ZeFindLeafAsync(core, ZeMotivoOpcao)).Length > 0 ||
                    (await ZeFindLeafAsync(core, ZeMotivoGrupo)).Length > 0, 5000, 300))
                return ("", "a janela do motivo do contato não abriu");

            // Motivo: a opção direta ou, no layout novo, uma das opções novas que depois abre a opção direta.
            var option = "";
            var newLayout = false;
            // Each round the direct option wins. Otherwise any entry of ZeMotivosNovos marks the
            // new layout. Otherwise the group is clicked to expand it, followed by a 900 ms pause.
            for (var attempt = 0; attempt < 3 && option.Length == 0; attempt++)
            {
                option = await ZeFindLeafAsync(core, ZeMotivoOpcao);
                if (option.Length > 0)
                    break;

                foreach (var text in ZeMotivosNovos)
                {
                    option = await ZeFindLeafAsync(core, text);
                    if (option.Length > 0)
                        break;
                }
                if (option.Length > 0)
                {
                    newLayout = true;
                    break;
                }

                var group = await ZeFindLeafAsync(core, ZeMotivoGrupo);
                if (group.Length > 0)
                    await ClickPositionAsync(core, group);
                await Task.Delay(900);
            }
            if (option.Length == 0)
                return ("", "não achei a opção do motivo do contato");

            await ClickPositionAsync(core, option);
            await Task.Delay(700);

            // In the new layout the first click only reveals the direct option. If it does not
            // appear, the flow still goes on to Confirmar.
            if (newLayout)
            {
                var subOption = await ZeFindLeafAsync(core, ZeMotivoOpcao);
                if (subOption.Length > 0)
                {
                    await ClickPositionAsync(core, subOption);
                    await Task.Delay(700);
                }
            }

            var confirm = "";
            // At most four checks, 600 ms apart.
            for (var attempt = 0; attempt < 4 && confirm.Length == 0; attempt++)
            {
                confirm = await ZeFindButtonAsync(core, ZeConfirmar);
                if (confirm.Length == 0)
                    await Task.Delay(600);
            }
            if (confirm.Length == 0)
                return ("", "o botão Confirmar não ficou disponível");

            await ClickPositionAsync(core, confirm);
            // The ZeContatoBox prefix supplies t, c and lab to these scripts. A truthy t means the
            // contact box is showing.
            if (!await WaitUntilAsync(async () => await ZeScriptAsync(core, ZeContatoBox + "return t?'1':'0';") == "1", 15000, 300))
                return ("", "o Zé não abriu os dados de contato");
            await Task.Delay(300);

            // Searches the text after lab when that label is found, otherwise the whole box. Both
            // the +55 number and the area-code parentheses are optional. Whitespace in the match
            // is collapsed, and the first 100 characters are kept as sample.
            var raw = await ZeScriptAsync(core, ZeContatoBox + "if(!t)return JSON.stringify({ok:false,sample:''});var txt=c?(c.innerText||c.textContent||''):'';var i=lab?txt.indexOf(lab):-1;var rest=i>=0?txt.slice(i+lab.length):txt;var m=rest.match(/\\+?\\s*55\\s*\\(?\\d{2}\\)?\\s*\\d{4,5}\\s*-?\\s*\\d{4}/)||rest.match(/\\(?\\d{2}\\)?\\s*\\d{4,5}\\s*-?\\s*\\d{4}/);return JSON.stringify({ok:!!m,phone:m?m[0].replace(/\\s+/g,' ').trim():'',sample:txt.slice(0,100)});");
            // An empty result is replaced with a failed JSON object so that the ok property always
            // exists.
            using var doc = JsonDocument.Parse(raw.Length == 0 ? "{\"ok\":false,\"sample\":\"\"}" : raw);
            if (!doc.RootElement.GetProperty("ok").GetBoolean())
                return ("", "o Zé não mostrou o telefone deste pedido");
            return (doc.RootElement.GetProperty("phone").GetString() ?? "", "");
        }
        finally
        {
            // Cleanup also runs on early returns. Errors here are logged once and swallowed, so
            // _zeAutomating is still cleared.
            try
            {
                await CloseZeDialogsAsync(core);
                if (navigated)
                    await core.ExecuteScriptAsync("history.back()");
            }
            catch (Exception ex)
            {
                LogOnce(ex, "Fechar janelas do Zé");
            }
            // _zeAutomating stays set through this pause while the page closes its dialogs and
            // goes back.
            await Task.Delay(800);
            _zeAutomating = false;
        }
    }
}
