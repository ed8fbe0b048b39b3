/*
 * Stores the chosen alert sound per order channel plus volume and repeat settings. It also lists
 * the selectable sound ids with their display names.
 */
using System.Collections.Generic;

namespace FenviBex.Models;

public sealed class DeliverySoundSettings
{
    public string App { get; set; } = "sino";
    public string Ifood { get; set; } = "";
    public string NinetyNine { get; set; } = "";
    public int Volume { get; set; } = 80;
    public bool Repeat { get; set; } = true;
    public int RepeatSeconds { get; set; } = 10;

    /// <summary>
    /// Only app, iFood and 99Food orders get a sound. Zé, counter and other sources return "", as
    /// does a channel left unset.
    /// </summary>
    public string SoundFor(DeliveryOrder order) => order.IsApp ? App : order.IsIfood ? Ifood : order.IsNinetyNine ? NinetyNine : "";
}

public static class DeliverySoundCatalog
{
    /// <summary>
    /// These ids are the values the settings store, e.g. the App default "sino".
    /// </summary>
    public static readonly IReadOnlyList<(string Id, string Name)> Sounds =
    [
        ("sino", "Sino de balcão"),
        ("campainha", "Campainha de loja"),
        ("alerta", "Alerta forte"),
        ("moedas", "Moedas"),
        ("melodia", "Melodia curta"),
        ("marimba", "Marimba"),
        ("buzina", "Buzina de moto"),
        ("sirene", "Sirene")
    ];
}
