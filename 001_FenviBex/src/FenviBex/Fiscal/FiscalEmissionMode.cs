namespace FenviBex.Fiscal;

/// <summary>Local emission modes and the names under which they are archived.</summary>
public static class FiscalEmissionMode
{
    public const string Normal = "normal";
    public const string NormalCorrection = "normal_correcao";
    public const string Contingency = "contingencia";

    public static bool IsSupportedLocal(string? mode)
        => mode is Normal or NormalCorrection or Contingency;

    /// <summary>
    /// SEFAZ records a normal-online resend as ordinary normal history.
    /// </summary>
    public static bool IsNormal(string? mode)
        => mode is Normal or NormalCorrection;

    public static string ForArchive(string mode) => mode switch
    {
        Normal or NormalCorrection => Normal,
        Contingency => Contingency,
        _ => throw new ArgumentOutOfRangeException(nameof(mode))
    };
}
