/*
 * Turns transmission outcomes into status labels and flags specific status codes as SEFAZ
 * unavailability.
 */
namespace FenviBex.Fiscal;

public static class FiscalTransmissionResultClassifier
{
    public static string Classify(int? statusCode, bool responseReceived)
    {
        // Missing response or code gives "retorno_desconhecido"; 100 or 150 gives "autorizada";
        // any other code gives "rejeitada".
        if (!responseReceived || statusCode is null)
            return "retorno_desconhecido";
        return statusCode is 100 or 150 ? "autorizada" : "rejeitada";
    }

    /// <summary>
    /// Trims first, so " 108 " matches; null yields false.
    /// </summary>
    public static bool IsSefazUnavailable(string? statusCode) =>
        statusCode?.Trim() is "108" or "109";
}
