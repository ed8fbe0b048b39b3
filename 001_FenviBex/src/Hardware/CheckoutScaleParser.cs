/*
 * Turns one raw scale response string into a CheckoutScaleReadResult classed as stable, unstable,
 * negative, overload or failed. Parse first tries to take a space-padded weight from the last
 * STX/ETX frame, then checks for the I, N and S marker runs, then hands any decimal kilogram
 * frames to ParseDecimalStream, and only otherwise falls back to the digits-only legacy layouts.
 * The generated regexes define every accepted format, and unrecognised input ends in Failure,
 * which keeps the original response as the snapshot. A weight of zero or below is never reported
 * as stable.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenviBex.Hardware;

/// <summary>Tradução pura das diferentes respostas do TA2.0/INT FICAL/Filizola.</summary>
public static partial class CheckoutScaleParser
{
    /// <summary>
    /// TA2.0 pode empilhar várias tramas decimais no mesmo comando. Cada trama é
    /// <c>STX + bruto + espaço + kg + CRLF</c>; a última representa a leitura atual.
    /// Pesos zerados NÃO autorizam iniciar/finalizar.
    /// </summary>
    public static CheckoutScaleReadResult Parse(string? response, int startPosition)
    {
        // startPosition is the 1-based offset of the five weight digits inside the six-digit
        // legacy block, so only 1 to 6 are allowed.
        if (string.IsNullOrWhiteSpace(response) || startPosition is < 1 or > 6)
            return Failure(response);

        // Preserva caracteres do payload no snapshot, mas interpreta sem controles.
        var text = new string(response.Where(character => !char.IsControl(character)).ToArray()).Trim();

        // Matches run on the raw response because text has the STX and ETX control characters
        // stripped. Example: "\x02  1234\x03" gives "  1234", length 6, which becomes "001234".
        var latestDecimalFrame = StxFrame().Matches(response).LastOrDefault();
        if (latestDecimalFrame is not null && latestDecimalFrame.Groups[1].Value.Length is 5 or 6
            && SpacePaddedWeight().IsMatch(latestDecimalFrame.Groups[1].Value))
            text = latestDecimalFrame.Groups[1].Value.Replace(' ', '0');

        // Marker runs win over any decimal frames that appear in the same response.
        if (text.Contains("IIIII", StringComparison.OrdinalIgnoreCase))
            return new CheckoutScaleReadResult(false, 0, "Peso oscilando", response ?? "", CheckoutScaleResponseKind.Unstable);
        if (text.Contains("NNNNN", StringComparison.OrdinalIgnoreCase))
            return new CheckoutScaleReadResult(false, 0, "Peso negativo", response ?? "", CheckoutScaleResponseKind.Negative);
        if (text.Contains("SSSSS", StringComparison.OrdinalIgnoreCase))
            return new CheckoutScaleReadResult(false, 0, "Sobrepeso", response ?? "", CheckoutScaleResponseKind.Overload);

        // DecimalFrame also runs on the raw response, since its lookahead needs the whitespace or
        // control character that follows each value.
        var decimalFrames = DecimalFrame().Matches(response).ToArray();
        if (decimalFrames.Length > 0)
            return ParseDecimalStream(decimalFrames, response);

        // A pilha legada usa dígitos separados por espaços; qualquer outro texto falha fechado.
        if (text.Any(character => !char.IsDigit(character) && !char.IsWhiteSpace(character) && character != '#'))
            return Failure(response);

        if (!HashFrame().IsMatch(text) && !PlainWeight().IsMatch(text) && !LegacyMultiField().IsMatch(text))
            return Failure(response);

        var digitSequences = DigitSequence().Matches(text).Select(match => match.Value).ToArray();
        // OrderByDescending is stable, so on equal lengths the earliest sequence is chosen. For
        // "#212345#3" the sequences are "212345" and "3", and "212345" is taken.
        var weightDigits = digitSequences.OrderByDescending(value => value.Length).FirstOrDefault();

        // Filizola devolve vários blocos nulos; só o maior é o peso real.
        var multipleNoise = digitSequences.Length >= 3 && weightDigits is { Length: >= 4 };
        // Blocks shorter than five digits are accepted only with three or more sequences, as in
        // "1234 000 000".
        if (string.IsNullOrEmpty(weightDigits) || (weightDigits.Length < 5 && !multipleNoise))
            return Failure(response);

        var weightEnd = startPosition + 4;
        // Concatenações internas de TA2.0 antigo podem perder um zero líder.
        if (weightDigits.Length < 6)
            weightDigits = weightDigits.PadLeft(6, '0');
        // Keeps Substring(startPosition - 1, 5) inside the padded digits.
        if (weightDigits.Length < weightEnd)
            return Failure(response);

        // Example: "212345" with startPosition 2 gives "12345", which is 12.345 kg, while
        // startPosition 1 gives "21234".
        var rawWeightText = weightDigits.Substring(startPosition - 1, 5);
        // NumberStyles.None rejects signs and separators, so only plain digits parse.
        if (!decimal.TryParse(rawWeightText, NumberStyles.None, CultureInfo.InvariantCulture, out var rawWeight) || rawWeight <= 0)
            return Failure(response);

        return new CheckoutScaleReadResult(true, rawWeight / 1000m, "", response ?? "", CheckoutScaleResponseKind.Stable);
    }

    /// <summary>Quantidade de frames decimais presentes na resposta.</summary>
    public static int CountDecimalFrames(string? response)
        => string.IsNullOrEmpty(response) ? 0 : DecimalFrame().Count(response);

    private static CheckoutScaleReadResult ParseDecimalStream(Match[] frames, string response)
    {
        // Only the last two frames are compared; earlier frames are ignored.
        var latest = frames[^1];
        // Quando há dois frames, eles precisam ter mesmo sinal e mesmo valor para comprovar estabilidade.
        if (frames.Length >= 2 && (frames[^2].Groups[1].Value != latest.Groups[1].Value
            || ToKilograms(frames[^2]) != ToKilograms(latest)))
        {
            return new CheckoutScaleReadResult(false, 0, "Peso oscilando", response, CheckoutScaleResponseKind.Unstable);
        }

        if (latest.Groups[1].Value == "-")
            return new CheckoutScaleReadResult(false, 0, "Peso negativo", response, CheckoutScaleResponseKind.Negative);

        var kilograms = ToKilograms(latest);
        // Both a zero weight and an unparsable value end in Failure.
        return kilograms is > 0
            ? new CheckoutScaleReadResult(true, kilograms.Value, "", response, CheckoutScaleResponseKind.Stable)
            : Failure(response);
    }

    /// <summary>
    /// The comma is turned into a point, so "1,250" and "1.250" both yield 1.250 kg; null marks a
    /// value that did not parse.
    /// </summary>
    private static decimal? ToKilograms(Match frame)
        => decimal.TryParse(frame.Groups[2].Value.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var kg)
            ? kg
            : null;

    private static CheckoutScaleReadResult Failure(string? response)
        => new(false, 0, "Pesagem falhou", response ?? "", CheckoutScaleResponseKind.Failed);

    /// <summary>
    /// The lookbehind stops a match on the tail of a longer number, and the lookahead needs
    /// whitespace or a control character after the three decimals, so a value at the very end of
    /// the string is not a frame. Group 1 is the optional minus and group 2 the value.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9.,\-])(-?)([0-9]{1,3}[.,][0-9]{3})(?=[\s\x00-\x1F])", RegexOptions.CultureInvariant)]
    private static partial Regex DecimalFrame();

    [GeneratedRegex(@"\x02([^\x02\x03]*)\x03", RegexOptions.CultureInvariant)]
    private static partial Regex StxFrame();

    /// <summary>
    /// At least one leading space is required, so unpadded digits never trigger the STX
    /// replacement.
    /// </summary>
    [GeneratedRegex(@"^ +[0-9]{1,5}$", RegexOptions.CultureInvariant)]
    private static partial Regex SpacePaddedWeight();

    [GeneratedRegex(@"[0-9]+", RegexOptions.CultureInvariant)]
    private static partial Regex DigitSequence();

    [GeneratedRegex(@"^#2[0-9]{5}#3$", RegexOptions.CultureInvariant)]
    private static partial Regex HashFrame();

    [GeneratedRegex(@"^[0-9]{5,6}$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainWeight();

    /// <summary>
    /// A four- to six-digit block followed by two or more three-digit blocks, for example "1234 000
    /// 000".
    /// </summary>
    [GeneratedRegex(@"^[0-9]{4,6}(?:\s+[0-9]{3}){2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex LegacyMultiField();
}
