/*
 * Runs a named GraphQL query through script the page exposes in a WebView2 and returns its data
 * object. A request is queued under a fresh id, then the page's result table is polled for that
 * id.
 */
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.Controls;
using System.Text.Json;
using Microsoft.Maui.Dispatching;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;

namespace FenviBex;

public partial class MainPage : ContentPage {
    private async Task<JsonElement?> ExecuteGraphQlAsync(CoreWebView2 core, string operation, string query, string variablesJson) {
        string id = Guid.NewGuid().ToString("N");
        // The script returns '1' only when both page globals exist. variablesJson is inserted
        // unquoted, so it must already be a valid script expression.
        string result = Decode(await core.ExecuteScriptAsync(
            "(function(){if(!window.__zeGql||!window.__zeModel)return '';window.__zeGql(" + Js(id) + "," + Js(operation) + "," + Js(query) + "," + variablesJson + ");return '1';})()"));
        if (result != "1") return null;
        string callback = "";
        // Polls every 300 ms for up to 20000 ms; each read deletes the entry, so a result is
        // consumed once. An empty string after the wait means no reply.
        await WaitUntilAsync(async () => (callback = Decode(await core.ExecuteScriptAsync("(function(){var r=window.__zeGqlRes||{},v=r[" + Js(id) + "];delete r[" + Js(id) + "];return v?JSON.stringify(v):'';})()"))).Length > 0, 20000, 300);
        if (callback.Length == 0)
            return null;

        using JsonDocument document = JsonDocument.Parse(callback);
        JsonElement root = document.RootElement;
        // Errors are logged only the first time each operation name is added to _zeGqlLogged,
        // truncated to 600 characters.
        if (root.TryGetProperty("json", out JsonElement payload)
            && payload.ValueKind == JsonValueKind.Object
            && payload.TryGetProperty("errors", out JsonElement errors)
            && _zeGqlLogged.Add(operation))
            AppErrorLog.Write(new InvalidOperationException(errors.GetRawText()[..Math.Min(600, errors.GetRawText().Length)]), "Consulta ao Zé recusada: " + operation);
        // An ok value other than JSON true gives null, even when data is present.
        if (!root.TryGetProperty("ok", out JsonElement ok) || ok.ValueKind != JsonValueKind.True)
            return null;
        // Clone is needed because the parsed document is disposed when the method returns.
        return payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("data", out JsonElement data) && data.ValueKind == JsonValueKind.Object
            ? data.Clone()
            : null;
    }
}
