/*
 * Holds SMTP connection settings and Validate checks them before use. A record bundles a fiscal
 * e-mail's subject, body and XML attachment path with an optional PDF path.
 */
using System;
using System.Net.Mail;
using System.Text.Json.Serialization;

namespace FenviBex.Models;

public sealed class EmailSettings
{
    public string Host { get; set; } = "";
    public int Port { get; set; } = 587;
    public string Security { get; set; } = "starttls";
    public string Username { get; set; } = "";
    public string SenderEmail { get; set; } = "";
    public string SenderName { get; set; } = "PDVControl Plus";
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Left out of JSON, so it is never saved with the other settings and is "" after
    /// deserializing.
    /// </summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    /// <summary>
    /// Checks run in order and throw on the first failure, so a blank Host is reported even if Port
    /// is also 0. Security must be one of the exact lowercase values.
    /// </summary>
    public void Validate()
    {
        if (String.IsNullOrWhiteSpace(Host))
            throw new InvalidOperationException("Informe o servidor SMTP.");
        if (Port is < 1 or > 65535)
            throw new InvalidOperationException("Informe uma porta SMTP válida.");
        if (Security is not ("starttls" or "ssl" or "none"))
            throw new InvalidOperationException("Selecione a segurança SMTP.");
        if (!MailAddress.TryCreate(SenderEmail, out _))
            throw new InvalidOperationException("Informe um e-mail remetente válido.");
        if (TimeoutSeconds is < 5 or > 120)
            throw new InvalidOperationException("O tempo limite SMTP deve estar entre 5 e 120 segundos.");
    }
}

public sealed record FiscalEmailDocument(string Subject, string Body, string XmlPath, string? PdfPath = null);
