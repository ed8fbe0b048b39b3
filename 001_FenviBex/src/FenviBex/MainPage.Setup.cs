/*
 * Declares the main page's JavaScript snippets, GraphQL texts and per-view state, and wires the
 * page to its host bridges in the constructor. Most scripts are self-invoking expressions whose
 * string result is the only channel back to C#, and several cooperate through window globals:
 * DropStartScript stores the file and drop point in window.__pdvAttach, which the drop, paste and
 * preview scripts then read. ZeHookScript wraps fetch and XMLHttpRequest in the delivery portal to
 * capture active orders and reusable request headers. The constructor subscribes to bridge events,
 * marshals each one onto the main thread, applies the bridges' current state at once and installs
 * the WhatsApp handler delegates.
 */
using System;
using System.Collections.Generic;
using FenviBex.Data;
using System.Text.Json;
using System.Threading;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Web.WebView2.Core;

namespace FenviBex;

public partial class MainPage : ContentPage
{
    private const string WhatsAppUrl = "https://web.whatsapp.com/";
    private const double ParkedOffset = -6000;
    // O WhatsApp mostra o número de não lidas no <title>.
    private const string UnreadScript = "(function(){var m=/\\((\\d+)\\)/.exec(document.title);return m?m[1]:'0';})()";
    private const string ZeDeliveryUrl = "https://seu.ze.delivery/";
    private readonly ZeDeliveryHostBridge? _zeDelivery;
    /// <summary>
    /// Built in the constructor only when a DeliveryStore is supplied, so it is null exactly when
    /// _deliveryStore is null.
    /// </summary>
    private readonly ZeOrderImporter? _zeImporter;
    private readonly DeliveryStore? _deliveryStore;
    private bool _zeLoaded;
    private bool _zeShown;
    private const string RetaguardaUrl = "https://retaguarda.example/";
    private bool _retaguardaLoaded;
    private bool _retaguardaShown;
    private readonly WhatsAppHostBridge? _whatsApp;
    private bool _whatsAppLoaded;
    private bool _whatsAppShown;
    private IDispatcherTimer? _unreadTimer;
    private bool _polling;
    private bool _titleHooked;
    private bool _errorLogged;
    private bool _activationHooked;
    private CoreWebView2? _core;
    // Engole o beforeunload da página em capture: a navegação segue sem diálogo de confirmação.
    private const string NoLeaveDialogScript = "window.addEventListener('beforeunload',function(e){e.stopImmediatePropagation();},true);";
    // Texto no compositor por um paste sintético; sem efeito, insere linha a linha com execCommand.
    // Resultado: ok | nobox | fail.
    private const string InsertTextScript =
        @"(function(t){
  var box=document.querySelector('footer div[contenteditable=""true""][role=""textbox""]')
    ||document.querySelector('footer div[contenteditable=""true""]')
    ||document.querySelector('div[contenteditable=""true""][data-tab=""10""]');
  if(!box)return 'nobox';
  box.focus();
  var before=(box.innerText||'').length;
  try{var dt=new DataTransfer();dt.setData('text/plain',t);
    box.dispatchEvent(new ClipboardEvent('paste',{clipboardData:dt,bubbles:true,cancelable:true}));}catch(e){}
  if((box.innerText||'').length>before)return 'ok';
  var lines=t.split('\n');
  for(var i=0;i<lines.length;i++){if(i>0)document.execCommand('insertLineBreak');document.execCommand('insertText',false,lines[i]);}
  return (box.innerText||'').length>before?'ok':'fail';
})(";
    // Caixa de texto: a do footer, senão data-tab=10, senão a editável larga mais baixa
    // que não seja a barra de pesquisa (data-tab=3).
    private const string FocusComposerScript =
        @"(function(){
  var cands=[].slice.call(document.querySelectorAll('div[contenteditable=""true""]'));
  var info=cands.map(function(e){var r=e.getBoundingClientRect();return (e.getAttribute('data-tab')||'-')+'/'+(e.getAttribute('role')||'-')+'/'+Math.round(r.top)+'x'+Math.round(r.width)+(e.closest('footer')?'/footer':'');});
  var box=cands.filter(function(e){return e.closest('footer');})[0]
    ||cands.filter(function(e){return e.getAttribute('data-tab')==='10';})[0]
    ||cands.filter(function(e){return e.getAttribute('data-tab')!=='3'&&e.getBoundingClientRect().width>200;}).sort(function(a,b){return b.getBoundingClientRect().top-a.getBoundingClientRect().top;})[0];
  if(!box)return 'nobox|'+info.join(',');
  box.focus();
  var sel=window.getSelection();var rg=document.createRange();rg.selectNodeContents(box);rg.collapse(false);sel.removeAllRanges();sel.addRange(rg);
  return 'ok|'+info.join(',');
})()";
    // Conversa aberta: título do cabeçalho do #main e telefone tirado dos data-id das mensagens.
    private const string ReadChatScript =
        @"(function(){
  var main=document.querySelector('#main');if(!main)return JSON.stringify({ok:false});
  var h=main.querySelector('header');var s=h&&(h.querySelector('span[dir=""auto""][title]')||h.querySelector('span[dir=""auto""]'));
  var title=s?((s.getAttribute('title')||s.textContent)||'').trim():'';
  var phone='',group=false,ids=main.querySelectorAll('[data-id]');
  for(var i=0;i<ids.length;i++){var id=ids[i].getAttribute('data-id')||'';if(/@g\.us/.test(id)){group=true;break;}
    var m=/(?:true|false)_(\d{8,15})@c\.us/.exec(id);if(m){phone=m[1];break;}}
  var titleIsPhone=/^\+?[\d\s().-]{8,}$/.test(title);
  if(!phone&&titleIsPhone)phone=title.replace(/\D/g,'');
  return JSON.stringify({ok:true,name:titleIsPhone?'':title,phone:phone,group:group});
})()";
    /// <summary>
    /// A bare statement list rather than a function, so evaluating it declares cands and box in
    /// whatever scope receives it. It uses the same three-step composer search that is inlined in
    /// FocusComposerScript, ProbeScript and ComposerLengthScript.
    /// </summary>
    private const string FindBoxJs =
        @"var cands=[].slice.call(document.querySelectorAll('div[contenteditable=""true""]'));var box=cands.filter(function(e){return e.closest('footer');})[0]||cands.filter(function(e){return e.getAttribute('data-tab')==='10';})[0]||cands.filter(function(e){return e.getAttribute('data-tab')!=='3'&&e.getBoundingClientRect().width>200;}).sort(function(a,b){return b.getBoundingClientRect().top-a.getBoundingClientRect().top;})[0];";
    // O que está na janela agora: composer | invalid | qr | wait.
    private const string ProbeScript =
        @"(function(){var cands=[].slice.call(document.querySelectorAll('div[contenteditable=""true""]'));var box=cands.filter(function(e){return e.closest('footer');})[0]||cands.filter(function(e){return e.getAttribute('data-tab')==='10';})[0]||cands.filter(function(e){return e.getAttribute('data-tab')!=='3'&&e.getBoundingClientRect().width>200;}).sort(function(a,b){return b.getBoundingClientRect().top-a.getBoundingClientRect().top;})[0];if(box)return 'composer';var d=document.querySelector('[role=""dialog""]');if(d&&/inv[aá]lid|not\s+valid/i.test(d.innerText||''))return 'invalid';if(document.querySelector('canvas[aria-label*=""QR""],div[data-ref]'))return 'qr';return 'wait';})()";
    // Tamanho do texto no compositor, mesma busca do FocusComposerScript.
    private const string ComposerLengthScript =
        @"(function(){var cands=[].slice.call(document.querySelectorAll('div[contenteditable=""true""]'));var box=cands.filter(function(e){return e.closest('footer');})[0]||cands.filter(function(e){return e.getAttribute('data-tab')==='10';})[0]||cands.filter(function(e){return e.getAttribute('data-tab')!=='3'&&e.getBoundingClientRect().width>200;}).sort(function(a,b){return b.getBoundingClientRect().top-a.getBoundingClientRect().top;})[0];return box?(box.innerText||'').trim().length:-1;})()";
    // Anexo como arraste: dragenter/dragover no centro da conversa com o PDF no DataTransfer.
    private const string DropStartScript =
        @"(function(b64,name){
  try{
    var bin=atob(b64),bytes=new Uint8Array(bin.length);for(var i=0;i<bin.length;i++)bytes[i]=bin.charCodeAt(i);
    var file=new File([bytes],name,{type:'application/pdf',lastModified:Date.now()});
    var main=document.querySelector('#main');if(!main)return 'nochat';
    var r=main.getBoundingClientRect(),x=r.left+r.width/2,y=r.top+r.height/2;
    var base=name.replace(/\.pdf$/i,''),text=document.body.innerText||'';
    var dt=new DataTransfer();dt.items.add(file);
    var target=document.elementFromPoint(x,y)||main;
    window.__pdvAttach={file:file,name:name,x:x,y:y,before:text.split(base).length,start:target};
    ['dragenter','dragover'].forEach(function(t){target.dispatchEvent(new DragEvent(t,{bubbles:true,cancelable:true,composed:true,clientX:x,clientY:y,dataTransfer:dt}));});
    return 'ok';
  }catch(e){return 'erro:'+e.message;}
})";
    // Re-dispara um dragover e diz se o alvo sob o ponto mudou.
    private const string DropReadyScript =
        @"(function(){
  var a=window.__pdvAttach;if(!a)return 'nofile';
  var dt=new DataTransfer();dt.items.add(a.file);
  var target=document.elementFromPoint(a.x,a.y)||document.querySelector('#main');
  target.dispatchEvent(new DragEvent('dragover',{bubbles:true,cancelable:true,composed:true,clientX:a.x,clientY:a.y,dataTransfer:dt}));
  return target!==a.start?'ready':'wait';
})()";
    /// <summary>
    /// Needs DropStartScript to have run first in the same page, because the file and point come
    /// from window.__pdvAttach; otherwise it returns 'nofile'. It sends one more dragover before
    /// the drop so the element now under the point has seen a drag before it receives the drop.
    /// </summary>
    private const string DropFinishScript =
        @"(function(){
  var a=window.__pdvAttach;if(!a)return 'nofile';
  var dt=new DataTransfer();dt.items.add(a.file);
  var target=document.elementFromPoint(a.x,a.y)||document.querySelector('#main');
  target.dispatchEvent(new DragEvent('dragover',{bubbles:true,cancelable:true,composed:true,clientX:a.x,clientY:a.y,dataTransfer:dt}));
  target.dispatchEvent(new DragEvent('drop',{bubbles:true,cancelable:true,composed:true,clientX:a.x,clientY:a.y,dataTransfer:dt}));
  return 'ok';
})()";
    /// <summary>
    /// Fallback to the drag path that reuses the file from window.__pdvAttach. It first sends
    /// dragleave to whatever lies under the stored point so a drop overlay can close. It then
    /// pastes the file into the composer, looking only at the footer or #main editable boxes, a
    /// narrower search than the other composer scripts.
    /// </summary>
    private const string PasteFileScript =
        @"(function(){
  var a=window.__pdvAttach;if(!a)return 'nofile';
  var box=document.querySelector('footer div[contenteditable=""true""]')||document.querySelector('#main div[contenteditable=""true""]');
  if(!box)return 'nobox';
  var over=document.elementFromPoint(a.x,a.y);if(over)over.dispatchEvent(new DragEvent('dragleave',{bubbles:true,cancelable:true,composed:true,clientX:a.x,clientY:a.y,dataTransfer:new DataTransfer()}));
  box.focus();var dt=new DataTransfer();dt.items.add(a.file);
  box.dispatchEvent(new ClipboardEvent('paste',{bubbles:true,cancelable:true,composed:true,clipboardData:dt}));
  return 'ok';
})()";
    /// <summary>
    /// The before count is set by DropStartScript as the number of pieces the page text splits into
    /// around the base name. Example: for pedido.pdf, if "pedido" appears once when dragging
    /// starts, before is 2; a new preview showing it makes the count 3, which is more than 2, so
    /// the result is 'preview'.
    /// </summary>
    private const string AttachPreviewScript =
        @"(function(){
  var a=window.__pdvAttach;if(!a)return 'nofile';
  // Conta as vezes que o nome aparece: um envio anterior do mesmo arquivo na conversa não conta como prévia.
  var base=a.name.replace(/\.pdf$/i,'');
  return (document.body.innerText||'').split(base).length>a.before?'preview':'none';
})()";
    /// <summary>
    /// Started from the Loaded handler through StartKeyboardGuard, after the window's activation
    /// events are hooked.
    /// </summary>
    private IDispatcherTimer? _keyboardGuard;
    private bool _keyboardGuardLogged;
    // Repassa F1–F12 e Ctrl+D/I/R/S/T das páginas embutidas para o PDV.
    private const string ShortcutForwardScript =
        @"(function(){
  if(window.__pdvShortcutForward)return;window.__pdvShortcutForward=true;
  document.addEventListener('keydown',function(e){
    if(!window.chrome||!window.chrome.webview||e.altKey||e.metaKey||e.shiftKey)return;
    var k=e.key||'',send='';
    if(!e.ctrlKey&&/^F([1-9]|1[012])$/.test(k))send=k;
    else if(e.ctrlKey&&/^[dirstDIRST]$/.test(k))send='Ctrl+'+k.toUpperCase();
    if(!send)return;
    e.preventDefault();e.stopImmediatePropagation();
    if(!e.repeat)window.chrome.webview.postMessage('pdv-shortcut:'+send);
  },true);
})();";
    /// <summary>
    /// Assigned from the constructor argument and stays null when none is given.
    /// </summary>
    private readonly PdvShortcutBridge? _shortcuts;
    /// <summary>
    /// Texts of the contact-reason question, its group, its option and the dialog buttons. ZeLib's
    /// leaf() compares text after norm(), so accents, punctuation, case and extra spaces in the
    /// page do not block a match.
    /// </summary>
    private const string ZeMotivoTitulo = "Qual é o motivo para o contato com o cliente?";
    private const string ZeMotivoGrupo = "Problemas com a entrega";
    private const string ZeMotivoOpcao = "O entregador não encontra o cliente";
    private const string ZeConfirmar = "Confirmar";
    private const string ZeCancelar = "Cancelar";
    private const string ZeFechar = "Fechar";
    private CoreWebView2? _zeCore;
    private IDispatcherTimer? _supportTimer;
    private bool _supportBusy;
    private bool _supportBaseline;
    /// <summary>
    /// Its operation name, sellerActiveOrders, is the one ZeHookScript's isOrders() checks for. It
    /// asks for customer on every order because take() drops any orders array in which an order
    /// lacks a customer key.
    /// </summary>
    private const string ZeActiveOrdersQuery =
        "query sellerActiveOrders { activeOrders { number status date customer { name } items { variantId name amount unitPrice totalPrice } delivery { type courier { email } address { street number complement neighborhood city } } charging { subTotal discount shippingFee total change } payment { type } } }";
    /// <summary>
    /// The period and pagination variables are declared non-null (!), so a call must supply both.
    /// The migration flag may be omitted.
    /// </summary>
    private const string ZeHistoryQuery =
        "query sellerOrderHistoryService($period: PeriodInput!, $pagination: PaginationInput!, $migration: Boolean) { orderHistory(pagination: $pagination, period: $period, migration: $migration) { number date status customer { name } items { variantId name amount } delivery { type courier { email } } completedAt payment { type } charging { discount total } } }";
    /// <summary>
    /// Shares the operation name sellerOrderDetail with ZeStatusQuery. This one fetches items,
    /// charging and payment, while ZeStatusQuery fetches only number, status and completedAt.
    /// </summary>
    private const string ZeDetailQuery =
        "query sellerOrderDetail($number: String!) { sellerOrderDetail(number: $number) { number items { name amount unitPrice variantId totalPrice } charging { shippingFee subTotal discount total } payment { type } } }";
    private const string ZeStatusQuery =
        "query sellerOrderDetail($number: String!) { sellerOrderDetail(number: $number) { number status completedAt } }";
    /// <summary>
    /// The order timer, cookie timer and support timer each pair with a busy flag, and the first
    /// two also keep a tick counter.
    /// </summary>
    private IDispatcherTimer? _zeOrderTimer;
    private bool _zeOrderBusy;
    private int _zeOrderTicks;
    private IDispatcherTimer? _zeCookieTimer;
    private bool _zeCookieBusy;
    private bool _zeCookieDiagnosed;
    private int _zeCookieTicks;
    /// <summary>
    /// The __zeHook flag makes repeated injection a no-op. It forces visibilityState to 'visible'
    /// and hidden to false so the page behaves as if shown. Every call to the seller GraphQL
    /// endpoint records its URL and headers in __zeModel, adding content-type JSON if no
    /// content-type is present. __zeGql(id,…) posts through the original fetch with those headers
    /// and cookies, storing the outcome in __zeGqlRes[id] later on; before any API call has been
    /// seen it stores erro 'sem-modelo'. Active-order responses fill __zeOrders and __zeOrdersAt,
    /// and __zeRefresh replays the last such request.
    /// </summary>
    private const string ZeHookScript =
        @"(function(){
  if(window.__zeHook)return;window.__zeHook=1;window.__zeOrders=null;window.__zeRefresh=null;
  try{Object.defineProperty(Document.prototype,'visibilityState',{configurable:true,get:function(){return 'visible';}});Object.defineProperty(Document.prototype,'hidden',{configurable:true,get:function(){return false;}});document.addEventListener('visibilitychange',function(e){e.stopImmediatePropagation();},true);}catch(e){}
  var isApi=function(u){return String(u||'').indexOf('seller-api.ze.delivery/graphql')>=0;};
  var isOrders=function(b){try{return JSON.parse(b||'{}').operationName==='sellerActiveOrders';}catch(e){return false;}};
  var take=function(body,text){if(!isOrders(body))return;try{var j=JSON.parse(text);var a=j&&j.data&&j.data.activeOrders;if(!Array.isArray(a))return;
    if(a.some(function(o){return o&&typeof o==='object'&&!('customer' in o);}))return;
    window.__zeOrders=a;window.__zeOrdersAt=Date.now();}catch(e){}};
  var model=function(u,hs){try{var h={};if(hs instanceof Headers)hs.forEach(function(v,k){h[k]=v;});else if(Array.isArray(hs))hs.forEach(function(x){h[x[0]]=x[1];});else Object.assign(h,hs||{});
    if(!Object.keys(h).some(function(k){return /^content-type$/i.test(k);}))h['content-type']='application/json';window.__zeModel={url:String(u),headers:h};}catch(e){}};
  var of=window.fetch;
  window.__zeGqlRes={};
  window.__zeGql=function(id,op,query,vars){var m=window.__zeModel;var put=function(r){window.__zeGqlRes[id]=r;};if(!m){put({ok:false,erro:'sem-modelo'});return;}
    of.call(window,m.url,{method:'POST',headers:m.headers,credentials:'include',body:JSON.stringify({operationName:op,query:query,variables:vars||{}})})
      .then(function(r){return r.json().then(function(j){put({ok:r.ok,status:r.status,json:j});});}).catch(function(e){put({ok:false,erro:String(e&&e.message||e)});});};
  if(of){window.fetch=function(input,init){var p=of.apply(this,arguments);try{var u=typeof input==='string'?input:(input&&input.url)||'';if(isApi(u)){
    model(u,(init&&init.headers)||(input instanceof Request?input.headers:null));
    var copy=input instanceof Request?input.clone():null;
    var bp=init&&typeof init.body==='string'?Promise.resolve(init.body):(copy?copy.clone().text().catch(function(){return '';}):Promise.resolve(''));
    bp.then(function(b){if(!isOrders(b))return;var opts=init?Object.assign({},init,{signal:undefined}):undefined;
      window.__zeRefresh=function(){return of.call(window,copy?new Request(copy.clone(),{signal:null}):u,opts).then(function(r){return r.text();}).then(function(t){take(b,t);});};});
    p.then(function(r){return r.clone().text();}).then(function(t){bp.then(function(b){take(b,t);});}).catch(function(){});}}catch(e){}return p;};}
  var oo=XMLHttpRequest.prototype.open;var os=XMLHttpRequest.prototype.send;var oh=XMLHttpRequest.prototype.setRequestHeader;
  XMLHttpRequest.prototype.open=function(m,u){this.__zeApi=isApi(u);this.__zeUrl=String(u);this.__zeMethod=m;this.__zeHeaders={};return oo.apply(this,arguments);};
  XMLHttpRequest.prototype.setRequestHeader=function(k,v){if(this.__zeHeaders)this.__zeHeaders[k]=v;return oh.apply(this,arguments);};
  XMLHttpRequest.prototype.send=function(body){if(this.__zeApi){var b=typeof body==='string'?body:'';model(this.__zeUrl,this.__zeHeaders);
    if(isOrders(b)){var url=this.__zeUrl,m=this.__zeMethod,h=this.__zeHeaders;window.__zeRefresh=function(){return of.call(window,url,{method:m,headers:h,body:b,credentials:'include'}).then(function(r){return r.text();}).then(function(t){take(b,t);});};}
    this.addEventListener('load',function(){take(b,this.responseText);});}return os.apply(this,arguments);};
})();";
    /// <summary>
    /// Must equal K inside ZeSessionScript, which holds the copied session under this localStorage
    /// key. The script treats the user as logged in when sessionStorage holds pocId, and it
    /// restores a copy only if the copy is younger than seven days (7*24*3600e3 ms).
    /// </summary>
    private const string ZeSessionKey = "pdvSessaoZe";
    // O portal guarda a sessão em sessionStorage: as chaves são copiadas para o localStorage
    // e devolvidas ao abrir; o checkbox de manter conectado é marcado pelo DOM.
    private const string ZeSessionScript =
        @"(function(){
  if(location.host!=='seu.ze.delivery'||window.__zeSessao)return;window.__zeSessao=1;
  var K='pdvSessaoZe';var logado=function(){return !!sessionStorage.getItem('pocId');};
  var devolveu=false,viuLogado=false,inicio=Date.now();
  try{if(!logado()){var c=JSON.parse(localStorage.getItem(K)||'null');if(c&&c.dados&&Date.now()-c.em<7*24*3600e3){for(var k in c.dados)sessionStorage.setItem(k,c.dados[k]);devolveu=true;}}}catch(e){}
  // Logado: guarda a cópia. Saiu (estava logado e deixou de estar) ou a sessão devolvida não pegou
  // em 30 s: apaga a cópia. Não depende do endereço da tela de entrar.
  var guardar=function(){try{if(logado()){viuLogado=true;var d={};for(var i=0;i<sessionStorage.length;i++){var k=sessionStorage.key(i);d[k]=sessionStorage.getItem(k);}localStorage.setItem(K,JSON.stringify({em:Date.now(),dados:d}));}
    else if(viuLogado||(devolveu&&Date.now()-inicio>30000))localStorage.removeItem(K);}catch(e){}};
  setInterval(guardar,5000);addEventListener('pagehide',function(){if(logado())guardar();});
  var marcou=false;var t=setInterval(function(){try{if(marcou||logado())return;var c=document.querySelector('hexa-v2-checkbox');var cx=c&&c.shadowRoot&&c.shadowRoot.querySelector('input[type=checkbox]');if(!cx)return;marcou=true;if(!cx.checked)cx.click();}catch(e){}},1000);
  addEventListener('pagehide',function(){clearInterval(t);});
})();";
    private bool _zeSessionChecked;
    private bool _zeLinksHooked;
    private bool _zeAutomating;
    /// <summary>
    /// Helper fragment whose functions are declared in the receiving scope. all() also walks into
    /// open shadow roots, and up() climbs from a shadow root to its host. pos() scrolls an element
    /// to the centre and returns its centre point as JSON. norm() decomposes text, strips the
    /// combining marks U+0300–U+036F and non-alphanumerics, collapses spaces and lowercases, so
    /// "Não!" becomes "nao". leaf() returns the first visible element without child elements whose
    /// normalized text matches, or null.
    /// </summary>
    private const string ZeLib =
        @"var norm=function(s){return String(s||'').normalize('NFD').replace(/[̀-ͯ]/g,'').replace(/[^\p{L}\p{N}\s]/gu,'').replace(/\s+/g,' ').trim().toLowerCase();};
var digits=function(s){return String(s||'').replace(/\D/g,'');};
var all=function(){var out=[];var walk=function(root){root.querySelectorAll('*').forEach(function(n){out.push(n);if(n.shadowRoot)walk(n.shadowRoot);});};walk(document);return out;};
var up=function(n){return n.parentElement||(n.getRootNode&&n.getRootNode() instanceof ShadowRoot?n.getRootNode().host:null);};
var vis=function(n){var r=n.getBoundingClientRect();return r.width>0&&r.height>0;};
var pos=function(n){n.scrollIntoView({block:'center',inline:'center'});var r=n.getBoundingClientRect();return JSON.stringify({x:Math.round(r.left+r.width/2),y:Math.round(r.top+r.height/2)});};
var leaf=function(t){var n=norm(t);return all().filter(function(e){return e.childElementCount===0&&norm(e.textContent)===n&&vis(e);})[0]||null;};
var txt=function(e){var t=[];var o=function(x){x.childNodes.forEach(function(n){if(n.nodeType===3){var s=n.textContent.trim();if(s)t.push(s);}else if(n.nodeType===1){if(n.shadowRoot)o(n.shadowRoot);o(n);}});};if(e.shadowRoot)o(e.shadowRoot);o(e);return t.join(' ');};";
    /// <summary>
    /// Needs an order number and a contact-reason input object; the response carries only
    /// phoneNumber.
    /// </summary>
    private const string ZePhoneMutation =
        "mutation sellerGetCustomerPhoneNumber($orderNumber: String!, $contactReason: OrderContactReasonInput!) { getCustomerPhoneNumber(orderNumber: $orderNumber, contactReason: $contactReason) { phoneNumber } }";
    // Prévia, direção e quantidade de não lidas de cada conversa da lista lateral.
    private const string ChatRowsScript =
        @"(function(){
  var side=document.querySelector('#pane-side')||document.querySelector('#side');if(!side)return '[]';
  var rows=[];var seen=new Set();
  side.querySelectorAll('span[title]').forEach(function(s){
    var row=s.closest('[role=""listitem""], [role=""row""]');if(!row||seen.has(row))return;seen.add(row);
    var title=(s.getAttribute('title')||'').trim();if(!title)return;
    var lines=(row.innerText||'').split('\n').map(function(x){return x.trim();}).filter(Boolean);
    var preview=lines.filter(function(x){return x!==title&&!/^\d{1,2}:\d{2}(\s?[ap]\.?m\.?)?$/i.test(x)&&!/^\d{1,3}$/.test(x)&&!/^(ontem|hoje)$/i.test(x)&&!/^\d+ mensage(m|ns) n[aã]o lidas?$/i.test(x);}).join(' ');
    if(preview.indexOf(title)===0)preview=preview.slice(title.length).trim();
    var outgoing=!!row.querySelector('[data-icon*=""check""], [data-icon*=""status-""]')||/^(voce|você)\s*:/i.test(preview);
    var badge=row.querySelector('[aria-label*=""não lida""],[aria-label*=""nao lida""],[aria-label*=""unread""]');
    var count=badge?parseInt(((badge.textContent||'')+' '+(badge.getAttribute('aria-label')||'')).replace(/\D+/g,' ').trim().split(' ')[0],10):NaN;
    if(isNaN(count)){var nums=lines.filter(function(x){return /^\d{1,3}$/.test(x);});count=nums.length?parseInt(nums[nums.length-1],10):(badge?1:0);}
    rows.push({title:title,preview:preview,outgoing:outgoing,unread:count});
  });
  return JSON.stringify(rows);
})()";
    // Última mensagem entrante e as linhas do cabeçalho da conversa aberta.
    private const string LastIncomingScript =
        @"(function(){
  var m=document.querySelector('#main');if(!m)return '';
  var ins=m.querySelectorAll('[data-id^=""false_""]');if(!ins.length)return '';
  var el=ins[ins.length-1];var body=el.querySelector('span.selectable-text')||el.querySelector('.copyable-text')||el;
  return JSON.stringify({id:el.getAttribute('data-id')||'',text:(body.innerText||body.textContent||'').trim()});
})()";
    /// <summary>
    /// Returns a JSON array of the header's title attributes followed by its innerText lines,
    /// trimmed and without empty entries. The same text can appear twice, once as a title and once
    /// as a line. It returns '[]' when neither header selector matches.
    /// </summary>
    private const string ChatHeaderScript =
        @"(function(){
  var h=document.querySelector('#main header')||document.querySelector('div[role=""main""] header');if(!h)return '[]';
  var t=[].slice.call(h.querySelectorAll('span[title]')).map(function(e){return e.getAttribute('title')||'';}).concat((h.innerText||'').split('\n')).map(function(x){return x.trim();}).filter(Boolean);
  return JSON.stringify(t);
})()";

    /// <summary>
    /// Passes null for every bridge, so the main constructor only initializes the view and hooks
    /// window activation, then returns before any WhatsApp handler is installed.
    /// </summary>
    public MainPage() : this(null, null, null, null, null, null)
    {
    }

    /// <summary>
    /// Default sizes used until real ones are recorded; the delivery view and the other views keep
    /// separate values.
    /// </summary>
    private double _zeLastWidth = 1100, _zeLastHeight = 700;
    private double _lastWidth = 900;
    private double _lastHeight = 560;
    private bool _lowMemory = true;
    /// <summary>
    /// Initial and maximum count of 1, so at most one holder runs at a time; callers wait until the
    /// current one releases.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(1, 1);
    private bool _windowActive = true;
    /// <summary>
    /// Keyed by CoreWebView2 instance, so adding a core that is already present changes nothing.
    /// </summary>
    private readonly HashSet<CoreWebView2> _shortcutCores = new HashSet<CoreWebView2>();
    /// <summary>
    /// Starts empty, with the DateTime.MinValue timestamp meaning no orders have been stored yet.
    /// </summary>
    private List<JsonElement> _zeOrders = new();
    private DateTime _zeOrdersAt = DateTime.MinValue;
    private readonly Dictionary<string, string> _zePhones = new();
    /// <summary>
    /// Single-permit semaphore, separate from _sendGate, so the two sequences are serialized
    /// independently of each other.
    /// </summary>
    private readonly SemaphoreSlim _zeGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Keyed by string, with the last seen preview text and unread count for each key.
    /// </summary>
    private readonly Dictionary<string, (string preview, int unread)> _supportPreviews = new();
    private readonly Dictionary<string, string> _supportHandled = new();
    private string _supportOpenTitle = "";
    private string _supportLastId = "";
    /// <summary>
    /// Attempt counters per key for order details and for finishing orders.
    /// </summary>
    private readonly Dictionary<string, int> _zeDetailTries = new();
    private readonly Dictionary<string, int> _zeFinishTries = new();

    public MainPage(WhatsAppHostBridge? whatsApp, MemoryMeter? memory = null, ZeDeliveryHostBridge? zeDelivery = null,
        DeliveryStore? deliveryStore = null, RetaguardaHostBridge? retaguarda = null, PdvShortcutBridge? shortcuts = null)
    {
        // Must run before anything that uses XAML-named elements such as WhatsAppView below.
        InitializeComponent();
        _shortcuts = shortcuts;
        // Hands the meter a delegate instead of process ids, so it asks this page for them each
        // time it needs them.
        if (memory != null)
            memory.BrowserProcessIds = ReadBrowserProcessIdsAsync;

        // Window can still be null when Loaded fires, so the handler returns without setting the
        // flag and tries again on a later Loaded. Once hooked, the flag keeps a repeated Loaded
        // from attaching duplicate handlers or starting the keyboard guard again.
        Loaded += (_, _) =>
        {
            if (_activationHooked || Window == null) return;
            _activationHooked = true;
            Window.Activated += (_, _) =>
            {
                _windowActive = true;
                // Dispatched rather than called inline, so the focus step runs after the Activated
                // event has finished.
                Dispatcher.Dispatch(EnsurePdvKeyboardFocus);
            };
            Window.Deactivated += (_, _) => _windowActive = false;
            StartKeyboardGuard();
        };

        if (retaguarda != null)
        {
            // Changed may be raised off the UI thread, so each state is applied on the main
            // thread. The current State is then applied at once, so the view is right before the
            // first event.
            retaguarda.Changed += state => MainThread.BeginInvokeOnMainThread(() => ApplyRetaguarda(state));
            ApplyRetaguarda(retaguarda.State);
        }

        _zeDelivery = zeDelivery;
        // The importer wraps the same store instance that is kept in _deliveryStore.
        _zeImporter = deliveryStore == null ? null : new ZeOrderImporter(deliveryStore);
        _deliveryStore = deliveryStore;
        if (_zeDelivery != null)
        {
            _zeDelivery.Changed += state => MainThread.BeginInvokeOnMainThread(() => ApplyZeDelivery(state));
            // A support change reapplies the whole delivery state first and then refreshes
            // support, in that order, on the main thread.
            _zeDelivery.SupportChanged += () => MainThread.BeginInvokeOnMainThread(() =>
            {
                ApplyZeDelivery(_zeDelivery.State);
                UpdateZeSupport();
            });
            // Applies the current state and support immediately, without waiting for the first
            // event.
            ApplyZeDelivery(_zeDelivery.State);
            UpdateZeSupport();
        }

        _whatsApp = whatsApp;
        // Without a WhatsApp bridge the constructor ends here, so no WhatsApp platform setup,
        // event or handler is wired.
        if (_whatsApp == null) return;

        // The native WebView2 is set up only once the MAUI handler exists, which is why this runs
        // on HandlerChanged and not inline.
        WhatsAppView.HandlerChanged += (_, _) => ConfigureWhatsAppPlatformView();
        _whatsApp.Changed += OnWhatsAppChanged;
        // The bridge calls back into this page through these delegates for inserting text,
        // sending, reading the open chat and attaching files.
        _whatsApp.InsertTextHandler = InsertWhatsAppTextAsync;
        _whatsApp.SendMessageHandler = OpenWhatsAppMessageAsync;
        _whatsApp.ReadOpenChatHandler = ReadChatInfoAsync;
        // Adapts the one-argument delegate by passing an empty string as the first argument and
        // the path as the second.
        _whatsApp.AttachFileHandler = path => AttachWhatsAppFileAsync("", path);
        // Applies the state the bridge already holds so the view matches it before any Changed
        // event arrives.
        ApplyWhatsApp(_whatsApp.State);
    }
}
