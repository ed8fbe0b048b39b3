/*
 * Builds links into the PDV manual and opens them in the system browser.
 */
using Microsoft.Maui.ApplicationModel;

namespace FenviBex;

/// <summary>Base única do manual do PDV.</summary>
public static class PdvManual {
    public const string BaseUrl = "https://pdv-manual.example/manual-pdv/";

    /// <summary>URL do manual; o tópico opcional é escapado de forma segura.</summary>
    public static string UrlFor(string? topic) {
        // A topic " config-fiscal " gives BaseUrl + "#config-fiscal"; null, empty or whitespace
        // gives BaseUrl.
        return string.IsNullOrWhiteSpace(topic) ? BaseUrl : BaseUrl + "#" + Uri.EscapeDataString(topic.Trim());
    }

    /// <summary>
    /// Tab labels must match exactly, accents included; any other value, or null, maps to the
    /// general "configuracoes" topic.
    /// </summary>
    public static string SettingsTopic(string? tab) => tab switch {
        "Conexão" => "config-conexao",
        "Empresa" => "config-empresa",
        "Terminal" => "config-terminal",
        "Balanças" => "config-balancas",
        "Fiscal" => "config-fiscal",
        "Impressão" => "config-impressao",
        "Mesas e orçamentos" => "config-mesas",
        "E-mail" => "config-email",
        "Status" => "config-status",
        _ => "configuracoes"
    };

    public static async Task OpenAsync(string? topic) {
        // A launch failure is logged, not thrown.
        try { await Launcher.Default.OpenAsync(new Uri(UrlFor(topic))); }
        catch (Exception ex) { AppErrorLog.Write(ex, "Abrir manual"); }
    }
}
