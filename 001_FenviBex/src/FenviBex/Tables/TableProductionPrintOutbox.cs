/*
 * Moves jobs from the shared table_print_jobs queue in MySQL onto physical production printers,
 * one ticket per group of jobs. ProcessPendingAsync loops: ClaimAsync reserves a group and marks
 * it in a short transaction, and the payloads become one kitchen ticket that is printed. Each job
 * then goes to PRINTED through CompleteAsync, or back to PENDING with its error through FailAsync.
 * Every claim and status update opens its own connection, so no row lock is held while the printer
 * runs, and a claim whose outcome is never written becomes claimable again once its lock is older
 * than five minutes.
 */
using System.Data;
using System.Text.Json;
using MySqlConnector;
using FenviBex.Hardware;
using FenviBex.Models;

namespace FenviBex.Tables;

/// <summary>
/// Processa a fila física da produção sem consultar SQLite nem reenviar pelo Socket.
/// A reserva usa SKIP LOCKED e lê o payload dentro da transação; uma falha de rede
/// deixa o pedido na fila até a recuperação marcar o processamento antigo.
/// </summary>
public sealed class TableProductionPrintOutbox(ITableDatabaseConnectionFactory connectionFactory,
    IPrinterService printer, TableControlSettings settings, string terminalId, int paperWidth = 80)
{
    private const int MaxItemsPerTicket = 50;
    /// <summary>
    /// Any width other than 58 falls back to 80, so the formatter and the printer only receive
    /// these two values.
    /// </summary>
    private readonly int paperWidth = paperWidth == 58 ? 58 : 80;

    /// <summary>
    /// Returns the number of jobs printed, not tickets. Batches printed before a failure stay
    /// PRINTED even when the call ends by throwing the collected problems.
    /// </summary>
    public async Task<int> ProcessPendingAsync(CancellationToken cancellationToken = default)
    {
        int printed = 0;
        // Nunca loop infinito (cerca de 200 itens por chamada): se a impressora não abrir,
        // o lote continua pendente para a próxima leitura e não trava o BackgroundService.
        HashSet<long> attempted = [];
        List<string> problems = [];
        // The cap is checked before each claim, and a claim adds up to 50 ids, so with 199 already
        // attempted one more batch can bring the total to 249.
        while (attempted.Count < 200)
        {
            // A failed job is set back to PENDING and would be claimed again at once, so excluding
            // the ids attempted in this call is what lets the loop end when only failed jobs
            // remain.
            IReadOnlyList<ClaimedJob> batch = await ClaimAsync(attempted, cancellationToken);
            if (batch.Count == 0)
            {
                break;
            }
            foreach (ClaimedJob claimed in batch)
            {
                attempted.Add(claimed.Id);
            }

            try
            {
                // A null payload throws here and sends the whole batch to FailAsync, not just the
                // bad job.
                List<TableProductionPrintPayload> payloads = batch
                    .Select(job => JsonSerializer.Deserialize<TableProductionPrintPayload>(job.Payload)
                        ?? throw new InvalidOperationException("Pedido de produção inválido."))
                    .ToList();
                // Header fields such as table, sector, operator and time come only from the first
                // job. The other jobs match it only on attendance, type and destination.
                TableProductionPrintPayload first = payloads[0];
                string printerName = settings.ResolveProductionPrinter(first.LogicalDestination);
                if (string.IsNullOrWhiteSpace(printerName))
                {
                    throw new InvalidOperationException("Configure a impressora física do destino " + first.LogicalDestination + ".");
                }
                string ticket = TableProductionOrderFormatter.FormatKitchenTicket(
                    first.Type == "CANCELLATION", first.TableNumber, first.Sector, first.OperatorName,
                    payloads.Select(payload => new KitchenTicketLine(
                        payload.Quantity, payload.Unit, payload.ItemName, payload.Notes))
                        .ToList(), first.IssuedAt, paperWidth);
                await printer.ImprimirConferenciaMesaAsync(ticket, printerName, paperWidth,
                    cancellationToken: cancellationToken);
                // Jobs are marked only after the printer call has returned.
                foreach (ClaimedJob job in batch)
                {
                    await CompleteAsync(job.Id, printerName, cancellationToken);
                }
                printed += batch.Count;
            }
            catch (OperationCanceledException)
            {
                foreach (ClaimedJob job in batch)
                {
                    // CancellationToken.None lets the reset to PENDING run even though the
                    // caller's token is already cancelled; the exception is then rethrown.
                    await FailAsync(job.Id, "Impressão interrompida.", CancellationToken.None);
                }
                throw;
            }
            catch (Exception exception)
            {
                foreach (ClaimedJob job in batch)
                {
                    await FailAsync(job.Id, exception.Message, cancellationToken);
                }
                // Agrupa mensagens idênticas: cada item é marcado individualmente, mas a
                // mensagem final recebe cada erro uma única vez, na ordem da ocorrência.
                if (!problems.Contains(exception.Message))
                {
                    problems.Add(exception.Message);
                }
            }
        }
        if (problems.Count > 0)
        {
            // One exception after the loop carries every distinct message, so a failing
            // destination does not stop later batches from printing.
            throw new InvalidOperationException(string.Join(" ", problems));
        }
        return printed;
    }

    /// <summary>
    /// Reserves one ticket's worth of jobs: the best eligible job, then up to 49 more with the same
    /// attendance, type and destination, all marked PROCESSING before commit. FOR UPDATE SKIP
    /// LOCKED makes other terminals pass over rows held by a claim still in progress, and after
    /// commit the PROCESSING state keeps those rows out for five minutes.
    /// </summary>
    private async Task<IReadOnlyList<ClaimedJob>> ClaimAsync(IReadOnlyCollection<long> skip, CancellationToken cancellationToken)
    {
        await using MySqlConnection connection = await connectionFactory.OpenAsync(cancellationToken);
        await using MySqlTransaction transaction = await connection.BeginTransactionAsync(
            IsolationLevel.ReadCommitted, cancellationToken);
        string notIn = skip.Count == 0 ? "" :
            " AND print_job_id NOT IN (" + string.Join(",", skip) + ")";
        List<ClaimedJob> claimed = [];
        // Ordering by attempts first places jobs that have failed more often behind fresh ones.
        await using var select = new MySqlCommand(
            "SELECT print_job_id,payload_json,attendance_id,job_type,logical_destination FROM table_print_jobs\n" +
            " WHERE (state='PENDING' OR (state='PROCESSING' AND locked_at<DATE_SUB(CURRENT_TIMESTAMP(6),INTERVAL 5 MINUTE)))" + notIn + "\n" +
            " ORDER BY attempts,created_at,print_job_id LIMIT 1 FOR UPDATE SKIP LOCKED", connection, transaction);
        string attendanceId;
        string jobType;
        string destination;
        await using (MySqlDataReader reader = await select.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken))
            {
                attendanceId = jobType = destination = "";
            }
            else
            {
                claimed.Add(new ClaimedJob(reader.GetInt64(0), reader.GetString(1)));
                // The attendance id is read as an invariant-culture string and passed back as
                // @attendance in the grouping query.
                attendanceId = Convert.ToString(reader.GetValue(2), System.Globalization.CultureInfo.InvariantCulture) ?? "";
                jobType = reader.GetString(3);
                destination = reader.GetString(4);
            }
        }
        if (claimed.Count == 0)
        {
            await transaction.CommitAsync(cancellationToken);
            return claimed;
        }
        // The same command is reused with new text. It had no parameters before, so the four added
        // below are its only ones. The LIMIT is 50 - 1 = 49 because the first job already fills
        // one line.
        select.CommandText = "SELECT print_job_id,payload_json FROM table_print_jobs\n" +
            " WHERE " + "(state='PENDING' OR (state='PROCESSING' AND locked_at<DATE_SUB(CURRENT_TIMESTAMP(6),INTERVAL 5 MINUTE)))" + notIn +
            " AND print_job_id<>@first AND attendance_id=@attendance AND job_type=@type AND logical_destination=@destination\n" +
            $" ORDER BY created_at,print_job_id LIMIT {MaxItemsPerTicket - 1} FOR UPDATE SKIP LOCKED";
        select.Parameters.AddWithValue("@first", claimed[0].Id);
        select.Parameters.AddWithValue("@attendance", attendanceId);
        select.Parameters.AddWithValue("@type", jobType);
        select.Parameters.AddWithValue("@destination", destination);
        await using (MySqlDataReader group = await select.ExecuteReaderAsync(cancellationToken))
        {
            while (await group.ReadAsync(cancellationToken))
            {
                claimed.Add(new ClaimedJob(group.GetInt64(0), group.GetString(1)));
            }
        }
        // attempts grows at claim time, so a job counts the attempt even if printing never
        // happens.
        await using var mark = new MySqlCommand(
            "UPDATE table_print_jobs SET state='PROCESSING',attempts=attempts+1,locked_at=CURRENT_TIMESTAMP(6),locked_terminal_id=@terminal WHERE print_job_id IN (" +
            string.Join(",", claimed.Select(job => job.Id)) + ")", connection, transaction);
        mark.Parameters.AddWithValue("@terminal", terminalId);
        await mark.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return claimed;
    }

    private Task CompleteAsync(long id, string printerName, CancellationToken cancellationToken)
        => UpdateAsync(id, "PRINTED", printerName, null, cancellationToken);

    /// <summary>
    /// The job goes back to PENDING, and last_error keeps at most the first 1000 characters of the
    /// message.
    /// </summary>
    private Task FailAsync(long id, string error, CancellationToken cancellationToken)
        => UpdateAsync(id, "PENDING", null,
            error.Length > 1000 ? error[..1000] : error, cancellationToken);

    /// <summary>
    /// Clears the lock columns in every case. COALESCE keeps the recorded printer when none is
    /// passed, and printed_at is set only for PRINTED.
    /// </summary>
    private async Task UpdateAsync(long id, string state, string? printerName, string? error,
        CancellationToken cancellationToken)
    {
        await using MySqlConnection connection = await connectionFactory.OpenAsync(cancellationToken);
        await using var command = new MySqlCommand(
            "UPDATE table_print_jobs SET state=@state,physical_printer=COALESCE(@printer,physical_printer)," +
            "last_error=@error,printed_at=CASE WHEN @state='PRINTED' THEN CURRENT_TIMESTAMP(6) ELSE printed_at END," +
            "locked_at=NULL,locked_terminal_id=NULL WHERE print_job_id=@id", connection);
        command.Parameters.AddWithValue("@state", state);
        command.Parameters.AddWithValue("@printer", (object?)printerName ?? DBNull.Value);
        command.Parameters.AddWithValue("@error", (object?)error ?? DBNull.Value);
        command.Parameters.AddWithValue("@id", id);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    private sealed record ClaimedJob(long Id, string Payload);
}
