namespace FenviBex;

/// <summary>
/// Estado da area da retaguarda. Enabled apenas autoriza a exibicao.
/// </summary>
public readonly record struct RetaguardaHostState(
    bool Enabled,
    bool Visible,
    double X,
    double Y,
    double Width,
    double Height);

/// <summary>
/// Ponte de publicacao do estado da retaguarda.
/// </summary>
public sealed class RetaguardaHostBridge
{
    private readonly object _gate = new();
    private RetaguardaHostState _state;

    public event Action<RetaguardaHostState>? Changed;

    public RetaguardaHostState State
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

    private void Publish(Func<RetaguardaHostState, RetaguardaHostState> change)
    {
        RetaguardaHostState next;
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
