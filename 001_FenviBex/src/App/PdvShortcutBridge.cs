/*
 * Passes key names to Requested subscribers only when they are F1–F12 or Ctrl+D, R, S or T.
 */
using System;
using System.Text.RegularExpressions;

namespace FenviBex;

/// <summary>Contrato de compatibilidade usado pelas janelas-auxiliares do host.</summary>
public sealed partial class PdvShortcutBridge
{
    public const string MessagePrefix = "pdv-shortcut:";

    public event Action<string>? Requested;

    /// <summary>
    /// Anchored, so "F13", "F0" or "Ctrl+D+X" are rejected.
    /// </summary>
    [GeneratedRegex(@"^(F([1-9]|1[012])|Ctrl\+[DRST])$")]
    private static partial Regex ForwardableKey();

    public static bool IsForwardable(string? key) => ForwardableKey().IsMatch(key ?? "");

    public void Raise(string? key)
    {
        if (IsForwardable(key))
            Requested?.Invoke(key!);
    }
}
