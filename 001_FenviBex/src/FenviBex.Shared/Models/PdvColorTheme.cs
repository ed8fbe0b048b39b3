/*
 * Defines the selectable background palettes of the main PDV screen and maps a stored theme id to
 * a known one.
 */
namespace FenviBex.Models;

/// <summary>Paleta de fundo do PDV.</summary>
public sealed record PdvColorTheme(string Id, string Name, string Description, string Background, string Surface, string Card);

/// <summary>Temas suaves da tela principal.</summary>
public static class PdvColorThemes {
    public const string Default = "padrao";

    /// <summary>
    /// Colors are hex strings for background, surface and card, in that order; the first entry's id
    /// equals Default.
    /// </summary>
    public static readonly IReadOnlyList<PdvColorTheme> All = [
        new("padrao", "Padrão", "Claro original do PDV.", "#f4f7fb", "#ffffff", "#ffffff"),
        new("cinza", "Cinza suave", "Reduz o branco em monitores muito claros.", "#dfe4eb", "#eceff3", "#f3f5f8"),
        new("areia", "Areia", "Tom quente, cansa menos a vista.", "#e6dfd2", "#f2ece2", "#f8f4ec"),
        new("azul", "Lavanda", "Roxo suave, sem cansar a vista.", "#d6cfe9", "#e4def2", "#eee9f7"),
        new("salvia", "Cinza médio", "Cinza mais fechado, ainda claro.", "#b9c0ca", "#cbd1d9", "#d8dde4"),
        new("grafite", "Azul marinho", "Escuro azulado, para monitor com brilho alto.", "#1b2a45", "#243757", "#2b4064")];

    /// <summary>
    /// Matching is exact and case-sensitive, and null or unknown ids return Default: "cinza" comes
    /// back unchanged, while "Cinza" gives "padrao".
    /// </summary>
    public static string Normalize(string? id)
        => All.Any(theme => theme.Id == id) ? id! : Default;
}
