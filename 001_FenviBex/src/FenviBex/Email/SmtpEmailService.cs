/*
 * Sends fiscal documents by SMTP through MailKit. Each public method validates the settings and
 * opens a new client. It connects with the configured socket security, authenticates only when a
 * username is set, and disconnects with QUIT. TestAsync stops after authentication, so it only
 * checks the connection. SendFiscalAsync first builds a MIME message with the XML and an optional
 * PDF attached, then sends it over the same connect-and-authenticate sequence.
 */
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using FenviBex.Models;
using MailAddress = System.Net.Mail.MailAddress;

namespace FenviBex.Email;

/// <summary>Serviço SMTP desacoplado da UI para testes e futura troca de provedor.</summary>
public sealed class SmtpEmailService
{
    public async Task TestAsync(EmailSettings settings, CancellationToken token = default)
    {
        settings.Validate();
        using var client = new SmtpClient();
        // Settings hold seconds while MailKit's Timeout is in milliseconds, so 30 becomes 30000.
        client.Timeout = settings.TimeoutSeconds * 1000;
        await ConnectAsync(client, settings, token);
        await AuthenticateAsync(client, settings, token);
        // Passing true sends QUIT so the server ends the session before the socket closes.
        await client.DisconnectAsync(true, token);
    }

    public async Task SendFiscalAsync(
        EmailSettings settings,
        string recipient,
        FiscalEmailDocument document,
        CancellationToken token = default)
    {
        settings.Validate();
        // Checked before anything is built or connected, so an unusable address fails with a
        // readable message and no network work.
        if (!MailAddress.TryCreate(recipient, out _))
            throw new InvalidOperationException("Informe um e-mail de destino válido.");
        if (!File.Exists(document.XmlPath))
            throw new InvalidOperationException("O XML autorizado não foi encontrado.");

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.SenderName, settings.SenderEmail));
        message.To.Add(MailboxAddress.Parse(recipient));
        message.Subject = document.Subject;

        var body = new BodyBuilder { TextBody = document.Body };
        body.Attachments.Add(document.XmlPath);
        // The PDF is optional: a blank or missing path sends the XML alone, whereas a missing XML
        // aborts at the earlier check.
        if (!string.IsNullOrWhiteSpace(document.PdfPath) && File.Exists(document.PdfPath))
            body.Attachments.Add(document.PdfPath);
        message.Body = body.ToMessageBody();

        using var client = new SmtpClient();
        client.Timeout = settings.TimeoutSeconds * 1000;
        await ConnectAsync(client, settings, token);
        await AuthenticateAsync(client, settings, token);
        await client.SendAsync(message, token);
        await client.DisconnectAsync(true, token);
    }

    private static Task ConnectAsync(SmtpClient client, EmailSettings settings, CancellationToken token)
    {
        // Matching is exact and case-sensitive, so any value other than lowercase ssl or starttls,
        // such as SSL, falls to SecureSocketOptions.None.
        var security = settings.Security switch
        {
            "ssl" => SecureSocketOptions.SslOnConnect,
            "starttls" => SecureSocketOptions.StartTls,
            _ => SecureSocketOptions.None
        };
        return client.ConnectAsync(settings.Host, settings.Port, security, token);
    }

    /// <summary>
    /// A blank username skips the AUTH exchange and returns an already completed task.
    /// </summary>
    private static Task AuthenticateAsync(SmtpClient client, EmailSettings settings, CancellationToken token)
        => string.IsNullOrWhiteSpace(settings.Username)
            ? Task.CompletedTask
            : client.AuthenticateAsync(settings.Username, settings.Password, token);
}
