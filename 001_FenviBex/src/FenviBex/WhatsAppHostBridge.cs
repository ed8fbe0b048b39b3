namespace FenviBex;

/// <summary>Conversa aberta no WhatsApp.</summary>
public sealed record WhatsAppChat(string Name, string Phone, bool IsGroup);

/// <summary>
/// Estado da area da janela do WhatsApp. Enabled apenas autoriza a exibicao.
/// </summary>
public readonly record struct WhatsAppHostState(
    bool Enabled,
    bool Visible,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Ponte de publicacao do estado do WhatsApp.
/// </summary>
public sealed class WhatsAppHostBridge
{
    private readonly object _gate = new();
    private WhatsAppHostState _state;

    public event Action<WhatsAppHostState>? Changed;

    /// <summary>Mensagens nao lidas.</summary>
    public int Unread { get; private set; }
    public event Action<int>? UnreadChanged;

    /// <summary>Atualiza a contagem de nao lidas (negativos viram 0).</summary>
    public void SetUnread(int count)
    {
        if (count < 0) count = 0;
        if (Unread == count) return;
        Unread = count;
        UnreadChanged?.Invoke(count);
    }

    /// <summary>
    /// Implementado pelo host: insere o texto e retorna true quando confirma
    /// que o campo recebeu o conteudo.
    /// </summary>
    public Func<string, Task<bool>>? InsertTextHandler { get; set; }

    /// <summary>Implementado pelo host: envia o texto ao telefone informado.</summary>
    public Func<string, string, Task<string>>? SendMessageHandler { get; set; }

    public Task<string> SendMessageAsync(string phone, string text)
        => SendMessageHandler?.Invoke(phone, text)
           ?? Task.FromResult("O WhatsApp não está ativo neste PDV.");

    public Task<bool> InsertTextAsync(string text)
        => InsertTextHandler?.Invoke(text) ?? Task.FromResult(false);

    /// <summary>Implementado pelo host: anexa o arquivo informado.</summary>
    public Func<string, Task<string>>? AttachFileHandler { get; set; }

    public Task<string> AttachFileAsync(string path)
        => AttachFileHandler?.Invoke(path) ?? Task.FromResult("O WhatsApp não está ativo neste PDV.");

    /// <summary>Le a conversa ja aberta.</summary>
    public Func<Task<WhatsAppChat?>>? ReadOpenChatHandler { get; set; }

    public Task<WhatsAppChat?> ReadOpenChatAsync()
        => ReadOpenChatHandler?.Invoke() ?? Task.FromResult<WhatsAppChat?>(null);

    public WhatsAppHostState State
    {
        get { lock (_gate) return _state; }
    }

    public void SetEnabled(bool enabled)
        => Publish(s => s.Enabled == enabled
            ? s
            : s with { Enabled = enabled, Visible = enabled && s.Visible });

    public void Show(double x, double y, double width, double height)
        => Publish(s => s with
        {
            Visible = true,
            X = x,
            Y = y,
            Width = width,
            Height = height
        });

    public void Hide()
        => Publish(s => s.Visible ? s with { Visible = false } : s);

    private void Publish(Func<WhatsAppHostState, WhatsAppHostState> change)
    {
        WhatsAppHostState next;
        lock (_gate)
        {
            var current = _state;
            next = change(current);
            if (next == current) return;
            _state = next;
        }

        Changed?.Invoke(next);
    }
}
