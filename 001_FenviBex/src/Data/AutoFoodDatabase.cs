/*
 * Reads and updates weighing tickets in the comandas table of one Access database per configured
 * scale. Every operation opens a fresh OLE DB connection through Open and closes it when done.
 * ListAsync and FindByCodeAsync run Query on a worker thread for each scale in turn and merge the
 * rows. ChangeStatusAsync runs Update against the scale whose Id matches the ticket's ScaleId, and
 * TestAsync runs Count. Open turns a failure to open the connection into an
 * InvalidOperationException carrying MissingEngineMessage, which IsMissingEngine later recognises
 * so the caller can offer OpenUtilitiesPage.
 */
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using FenviBex.Models;

namespace FenviBex.Data;

/// <summary>
/// Acesso ao Access (.mdb) das balanças self-service AutoFood — uma
/// comanda por pesagem, em TODAS as balanças configuradas (cada uma com o seu
/// banco). Lista e muda o status das comandas no caixa. As operações rodam em
/// Task.Run. Precisa do Microsoft.ACE.OLEDB.12.0 (Windows x64).
/// </summary>
public static class AutoFoodDatabase
{
    /// <summary>
    /// Passed as SELECT TOP to every Query call, so each scale contributes at most 400 rows,
    /// highest id first; a merged list over three scales can therefore hold up to 1200 tickets.
    /// </summary>
    private const int ListLimit = 400;

    /// <summary>
    /// IsMissingEngine matches this exact text with an ordinal Contains, so editing it here also
    /// changes which errors callers detect as a missing engine.
    /// </summary>
    public const string MissingEngineMessage =
        "Instale o Microsoft Access Database Engine (64 bits) e o Visual C++ (64 bits) " +
        "para ler o banco do AutoFood. Use o botão Baixar instaladores.";

    /// <summary>
    /// Comandas de todas as balanças (mais recentes primeiro), filtradas por
    /// status. Balanças inacessíveis são puladas e registradas em log; a falha só
    /// vira exceção se todas falharem.
    /// </summary>
    public static async Task<IReadOnlyList<AutoFoodTicket>> ListAsync(
        AutoFoodSettings settings, string? status,
        CancellationToken cancellationToken = default)
    {
        var tickets = new List<AutoFoodTicket>();
        var errors = new List<string>();

        foreach (var scale in settings.Scales)
        {
            try
            {
                // Scales are queried one after another, not in parallel; the token is only checked
                // by Task.Run before the query starts, and an OperationCanceledException passes
                // the filter below and ends the whole listing.
                tickets.AddRange(await Task.Run(() => Query(scale, status, code: null), cancellationToken));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failing scale is logged and remembered but does not stop the loop, so tickets
                // from the other scales are still returned.
                AppErrorLog.Write(ex, $"AutoFood: listar pesagens da balança {scale.Id}");
                errors.Add($"{scale.DisplayName}: {ex.Message}");
            }
        }

        // Throws only when every scale failed: with 2 scales and 1 failure, the working scale's
        // tickets come back and the error is only logged, and with zero scales an empty list is
        // returned.
        if (errors.Count > 0 && errors.Count == settings.Scales.Count)
            throw new InvalidOperationException(string.Join(" | ", errors));

        // Tickets without a date sort last through DateTime.MinValue, and equal timestamps, even
        // across scales, fall back to the row id, descending.
        return tickets
            .OrderByDescending(ticket => ticket.WeighedAt ?? DateTime.MinValue)
            .ThenByDescending(ticket => ticket.RowId)
            .ToList();
    }

    /// <summary>
    /// Localiza o código digitado. Com várias balanças, consulta só a balança
    /// indicada pelo código, quando identificável. Sem resultado, tenta o código
    /// curto (K + número), opcionalmente restrito a uma balança.
    /// </summary>
    public static async Task<IReadOnlyList<AutoFoodTicket>> FindByCodeAsync(
        AutoFoodSettings settings, string code,
        CancellationToken cancellationToken = default)
    {
        code = AutoFoodTicketRules.NormalizeCode(code);
        var scaleId = AutoFoodTicketRules.ScaleIdOf(code);
        // Narrows to one scale only when several are configured, the code yields a scale id and
        // that id exists; otherwise every scale is searched, so a single-scale setup always
        // searches its only scale.
        var targetScales = settings.Scales.Count > 1 &&
                           scaleId is not null &&
                           settings.Scales.Any(scale => scale.Id == scaleId)
            ? settings.Scales.Where(scale => scale.Id == scaleId).ToList()
            : settings.Scales;

        var found = new List<AutoFoodTicket>();
        foreach (var scale in targetScales)
            found.AddRange(await Task.Run(() => Query(scale, status: null, code), cancellationToken));
        // Any exact hit ends the search, so the short-code fallback runs only when no scale
        // matched the full code.
        if (found.Count > 0)
            return found;

        var shortCode = AutoFoodTicketRules.ShortCodeOf(code, settings.Scales.Count);
        // A null short code means there is no alternative form to try, and the empty list is
        // returned.
        if (shortCode is null)
            return found;

        // A short code without a scale id is searched on every scale.
        var scalesForShort = shortCode.Value.ScaleId is null
            ? settings.Scales
            : settings.Scales.Where(scale => scale.Id == shortCode.Value.ScaleId).ToList();

        foreach (var scale in scalesForShort)
        {
            // The LIKE pattern only narrows rows in the database: K%12 also matches a code such as
            // K512, and the Number comparison below keeps a row only when its Number equals
            // LocalTicket.
            var rows = await Task.Run(
                () => Query(scale, status: null, code: null, codeLike: "K%" + shortCode.Value.LocalTicket),
                cancellationToken);
            found.AddRange(rows.Where(ticket => ticket.Number == shortCode.Value.LocalTicket));
        }
        return found;
    }

    /// <summary>
    /// Grava o novo status SÓ se a comanda ainda estiver como <paramref name="expectedStatus"/>
    /// — evita pisar em alteração concorrente (quem pagou/imprimiu depois já mudou).
    /// Retorna false se nenhuma linha foi atualizada.
    /// </summary>
    public static Task<bool> ChangeStatusAsync(
        AutoFoodSettings settings, AutoFoodTicket ticket, string newStatus,
        string? expectedStatus)
    {
        // Checked before any database access, so an invalid status never reaches Update.
        if (!AutoFoodStatus.IsValid(newStatus))
            throw new ArgumentException("Status AutoFood inválido.", nameof(newStatus));

        // A ticket whose scale was removed from the settings fails here rather than being written
        // to another scale's database.
        var scale = settings.Scales.FirstOrDefault(item => item.Id == ticket.ScaleId)
                    ?? throw new InvalidOperationException(
                        $"A balança {ticket.ScaleId} não está mais configurada neste PDV.");

        // No cancellation token is passed, so once started the update runs to completion.
        return Task.Run(() => Update(scale, ticket.RowId, newStatus, expectedStatus));
    }

    /// <summary>Conta as comandas com status 'A' na balança, para o teste de conexão.</summary>
    public static Task<int> TestAsync(AutoFoodScaleSettings scale) =>
        Task.Run(() => Count(scale));

    public static string UtilitiesUrl => PdvManual.UrlFor("autofood-access");

    /// <summary>
    /// A null message yields false through the == true comparison.
    /// </summary>
    public static bool IsMissingEngine(string? message) =>
        message?.Contains(MissingEngineMessage, StringComparison.Ordinal) == true;

    public static string OpenUtilitiesPage()
    {
        try
        {
            // UseShellExecute lets the operating system open the address in the default browser;
            // any failure becomes a returned message containing the address instead of an
            // exception.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(UtilitiesUrl) { UseShellExecute = true });
            return "Manual aberto no navegador. Instale primeiro o Visual C++ e depois o Access Database Engine; " +
                   "em seguida clique em Atualizar.";
        }
        catch (Exception ex)
        {
            return $"Não foi possível abrir o navegador ({ex.Message}). Acesse {UtilitiesUrl}";
        }
    }

    // ---- internos ----

    private static OleDbConnection Open(AutoFoodScaleSettings scale)
    {
        // Checked first, so a wrong path produces a FileNotFoundException naming the file instead
        // of a provider error.
        if (!File.Exists(scale.DatabasePath))
            throw new FileNotFoundException("Banco do AutoFood não encontrado: " + scale.DatabasePath);

        var connection = new OleDbConnection(
            "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + scale.DatabasePath +
            ";Persist Security Info=False;");
        try
        {
            connection.Open();
        }
        catch (InvalidOperationException ex)
        {
            // The connection is disposed here because the caller never receives it. Only
            // InvalidOperationException is mapped to MissingEngineMessage; other exceptions
            // propagate unchanged.
            connection.Dispose();
            throw new InvalidOperationException(MissingEngineMessage, ex);
        }
        return connection;
    }

    private static List<AutoFoodTicket> Query(
        AutoFoodScaleSettings scale, string? status, string? code, string? codeLike = null)
    {

        using var connection = Open(scale);
        using var command = connection.CreateCommand();

        // Access parameters are positional, so each value is added in the same order as the
        // condition holding its '?'.
        var conditions = new List<string>();
        // A null or unrecognised status adds no filter, so such a status lists tickets of every
        // status.
        if (AutoFoodStatus.IsValid(status))
        {
            conditions.Add("status = ?");
            command.Parameters.AddWithValue("@status", status);
        }
        if (code is not null)
        {
            conditions.Add("UCASE(comanda) = ?");
            command.Parameters.AddWithValue("@comanda", code);
        }
        if (codeLike is not null)
        {
            conditions.Add("UCASE(comanda) LIKE ?");
            command.Parameters.AddWithValue("@comandaLike", codeLike);
        }

        // Access/OLEDB: parâmetros posicionais '?'; TOP logo após SELECT.
        command.CommandText =
            "SELECT TOP " + ListLimit + " id, cod_produto, nome_produto, comanda, peso, valor, " +
            "data, hora, status, tipo FROM comandas" +
            (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") +
            " ORDER BY id DESC";

        using var reader = command.ExecuteReader();
        var tickets = new List<AutoFoodTicket>();
        while (reader.Read())
        {
            // The date part comes from data and the time of day from hora. If data is not a
            // DateTime, the ticket has no timestamp at all; a missing hora leaves the time at
            // midnight.
            DateTime? weighedAt = reader["data"] is DateTime date ? date.Date : null;
            if (weighedAt is not null && reader["hora"] is DateTime time)
                weighedAt = weighedAt.Value.Add(time.TimeOfDay);

            tickets.Add(new AutoFoodTicket
            {
                ScaleId = scale.Id,
                ScaleName = scale.DisplayName,
                RowId = Convert.ToInt32(reader["id"]),
                Code = AutoFoodTicketRules.NormalizeCode(
                           Convert.ToString(reader["comanda"])),
                ProductCode = (Convert.ToString(reader["cod_produto"]) ?? "").Trim(),
                ProductName = (Convert.ToString(reader["nome_produto"]) ?? "").Trim(),
                Weight = AutoFoodTicketRules.ParseNumber(reader["peso"]),
                Value = AutoFoodTicketRules.ParseNumber(reader["valor"]),
                WeighedAt = weighedAt,
                Status = (Convert.ToString(reader["status"]) ?? "").Trim().ToUpperInvariant(),
                Type = (Convert.ToString(reader["tipo"]) ?? "").Trim()
            });
        }
        return tickets;
    }

    private static bool Update(AutoFoodScaleSettings scale, int rowId, string newStatus, string? expectedStatus)
    {
        using var connection = Open(scale);
        using var command = connection.CreateCommand();

        // The extra clause makes the write conditional: if someone already changed the status, no
        // row matches and false is returned. With a null expectedStatus, the status is overwritten
        // whatever it is.
        command.CommandText = "UPDATE comandas SET status = ? WHERE id = ?" +
                              (expectedStatus is null ? "" : " AND status = ?");
        command.Parameters.AddWithValue("@novo", newStatus);
        command.Parameters.AddWithValue("@id", rowId);
        if (expectedStatus is not null)
            command.Parameters.AddWithValue("@atual", expectedStatus);

        // True only when exactly one row was affected.
        return command.ExecuteNonQuery() == 1;
    }

    private static int Count(AutoFoodScaleSettings scale)
    {
        using var connection = Open(scale);
        using var command = connection.CreateCommand();
        // A successful count shows that the file opens and the comandas table is readable.
        command.CommandText = "SELECT COUNT(*) FROM comandas WHERE status = 'A'";
        return Convert.ToInt32(command.ExecuteScalar());
    }
}
