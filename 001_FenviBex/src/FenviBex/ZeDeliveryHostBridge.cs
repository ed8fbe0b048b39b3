namespace FenviBex;

/// <summary>
/// Estado da area de delivery. Enabled apenas autoriza a exibicao.
/// </summary>
public readonly record struct ZeDeliveryHostState(
    bool Enabled,
    bool Visible,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Ponte de publicacao do estado da janela de delivery.
/// </summary>
public sealed class ZeDeliveryHostBridge
{
    private readonly object _gate = new();
    private ZeDeliveryHostState _state;
    private bool _supportEnabled;
    private string[] _contacts = Array.Empty<string>();

    public event Action<ZeDeliveryHostState>? Changed;

    /// <summary>Atendimento: liga/desliga e contatos autorizados.</summary>
    public event Action? SupportChanged;

    public bool SupportEnabled { get { lock (_gate) return _supportEnabled; } }

    public IReadOnlyList<string> AuthorizedContacts
    {
        get { lock (_gate) return _contacts; }
    }

    public void ConfigureSupport(bool enabled, string? contacts)
    {
        var list = (contacts ?? "").Split(new[] { '\n', '\r', ';' },
            StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
        {
            if (_supportEnabled == enabled && _contacts.SequenceEqual(list)) return;
            _supportEnabled = enabled;
            _contacts = list;
        }
        SupportChanged?.Invoke();
    }

    public ZeDeliveryHostState State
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

    private void Publish(Func<ZeDeliveryHostState, ZeDeliveryHostState> change)
    {
        ZeDeliveryHostState next;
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
