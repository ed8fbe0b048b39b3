/*
 * Keeps fiscal numbering from moving backwards against the stored sequence: the effective next
 * number never drops below it, and requests that are lower or not positive throw.
 */
using System;

namespace FenviBex.Fiscal;

public static class DocumentSequencePolicy
{
    /// <summary>Returns the smallest number that never reuses a stored fiscal number.</summary>
    public static int EffectiveNext(int configured, int? stored)
    {
        // Configured 10 with stored 15 gives 15, and a null stored value falls back to the
        // configured one.
        return Math.Max(configured, stored ?? configured);
    }

    public static int ValidateRequested(int requested, int? stored)
    {
        if (requested < 1)
            throw new InvalidOperationException("O próximo número deve ser maior que zero.");
        if (stored is { } value && requested < value)
            throw new InvalidOperationException($"A sequência já está no número {value} e não pode voltar para {requested}.");
        return requested;
    }
}
