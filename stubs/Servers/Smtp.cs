// Stand-in for the store's SMTP server: a plain SMTP listener on 127.0.0.1 (PDV_SMTP_PORT, default
// 2525, skipped when another program holds it; no TLS, so the PDV's e-mail security is "none") that takes any sender, recipient and login
// and saves each message it is sent as one .eml file in <data>/mail.
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Unlike a standard SMTP server, this one answers HELO, RSET and NOOP with 502, and it keeps the
/// sender and recipients after DATA, so a second DATA on the same connection saves with the earlier
/// envelope.
/// </summary>
public static class Smtp
{
    public static void StartSmtp(this WebApplication app, string dataFolder)
    {
        var folder = Directory.CreateDirectory(Path.Combine(dataFolder, "mail")).FullName;
        var port = int.TryParse(Environment.GetEnvironmentVariable("PDV_SMTP_PORT"), out var p) ? p : 2525;
        var listener = new TcpListener(IPAddress.Loopback, port);
        try
        {
            listener.Start();
        }
        catch (SocketException error)
        {
            app.Logger.LogWarning("SMTP stand-in not started on port {Port}: {Error}", port, error.Message);
            return;
        }
        var stopping = app.Lifetime.ApplicationStopping;
        stopping.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(stopping);
                _ = Task.Run(() => Serve(client, folder, stopping));
            }
        });
    }

    private static async Task Serve(TcpClient client, string folder, CancellationToken token)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.Latin1);
        var writer = new StreamWriter(stream, Encoding.Latin1) { NewLine = "\r\n", AutoFlush = true };
        string from = "";
        var to = new List<string>();
        await writer.WriteLineAsync("220 127.0.0.1 ESMTP stand-in do PDV");
        while (await reader.ReadLineAsync(token) is { } line)
        {
            var verb = line.Split(' ', 2)[0].ToUpperInvariant();
            var argument = line.Length > verb.Length ? line[(verb.Length + 1)..].Trim() : "";
            switch (verb)
            {
                case "EHLO":
                    // The advertised SIZE limit is never checked: DATA stores a message of any
                    // length.
                    await writer.WriteAsync("250-127.0.0.1\r\n250-8BITMIME\r\n250-AUTH PLAIN LOGIN\r\n250 SIZE 52428800\r\n");
                    break;
                case "AUTH":
                    // LOGIN asks for the user and the password; PLAIN may come with the credentials or after "334".
                    var steps = argument.ToUpperInvariant().StartsWith("LOGIN") ? 2 : argument.Contains(' ') ? 0 : 1;
                    for (var i = 0; i < steps; i++)
                    {
                        await writer.WriteLineAsync("334 ");
                        await reader.ReadLineAsync(token);
                    }
                    await writer.WriteLineAsync("235 2.7.0 Autenticado");
                    break;
                case "MAIL":
                    from = argument;
                    to.Clear();
                    await writer.WriteLineAsync("250 2.1.0 OK");
                    break;
                case "RCPT":
                    to.Add(argument);
                    await writer.WriteLineAsync("250 2.1.5 OK");
                    break;
                case "DATA":
                    if (to.Count == 0) { await writer.WriteLineAsync("503 5.5.1 Informe o destinatário"); break; }
                    await writer.WriteLineAsync("354 Envie a mensagem terminada em <CRLF>.<CRLF>");
                    var message = new StringBuilder();
                    while (await reader.ReadLineAsync(token) is { } data && data != ".")
                        message.Append(data.StartsWith('.') ? data[1..] : data).Append("\r\n");
                    var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMdd-HHmmssfff}-{Guid.NewGuid():N}.eml");
                    await File.WriteAllTextAsync(path, $"X-Envelope-From: {from}\r\nX-Envelope-To: {string.Join(", ", to)}\r\n{message}", Encoding.Latin1, token);
                    await writer.WriteLineAsync("250 2.0.0 Mensagem salva em " + path);
                    break;
                case "QUIT":
                    await writer.WriteLineAsync("221 2.0.0 Até logo");
                    return;
                default:
                    await writer.WriteLineAsync("502 5.5.2 Comando não reconhecido");
                    break;
            }
        }
    }
}
