/*
 * Pushes pending quotation changes from an outbox table to a sync client in batches. It reads up
 * to 50 due, unconfirmed rows, oldest update first, loads each quotation through the repository
 * and sends the ones found in one call. It then marks the rows confirmed. If anything fails, it
 * records the error, delays each row and rethrows.
 */
using MySqlConnector;
using FenviBex.Sync;
using FenviBex.Tables;
namespace FenviBex.Quotations;
public sealed class QuotationMirrorSync(ITableDatabaseConnectionFactory connections, IQuotationRepository repository, PdvSyncClient client)
{
    public async Task<int> PushPendingAsync(CancellationToken token = default)
    {
        await using var connection = await connections.OpenAsync(token);
        var pending = new List<(string Id, long Revision)>();
        await using (var command = new MySqlCommand("SELECT quote_id,revision FROM quote_outbox WHERE confirmed_at IS NULL AND available_at<=CURRENT_TIMESTAMP(6) ORDER BY updated_at LIMIT 50", connection))
        await using (var reader = await command.ExecuteReaderAsync(token))
            while (await reader.ReadAsync(token)) pending.Add((MariaDbQuotationRepository.Text(reader, 0), reader.GetInt64(1)));
        if (pending.Count == 0) return 0;
        var quotes = new List<Quotation>();
        foreach (var item in pending)
        {
            var quote = await repository.GetAsync(item.Id, token);
            // A missing quotation is left out of the push, but its outbox row is still confirmed
            // below.
            if (quote is not null) quotes.Add(quote);
        }
        try
        {
            if (quotes.Count > 0) await client.PushQuotationMirrorAsync(quotes, token);
            foreach (var item in pending)
            {
                // The revision bound keeps a newer revision written after the read pending for a
                // later run.
                await using var command = new MySqlCommand("UPDATE quote_outbox SET confirmed_at=CURRENT_TIMESTAMP(6),last_error=NULL WHERE quote_id=@id AND revision<=@revision", connection);
                command.Parameters.AddWithValue("@id", item.Id);
                command.Parameters.AddWithValue("@revision", item.Revision);
                await command.ExecuteNonQueryAsync(token);
            }
            // This returns the number of quotations sent, which can be smaller than the number of
            // rows confirmed.
            return quotes.Count;
        }
        catch (Exception error)
        {
            foreach (var item in pending)
            {
                // The retry delay grows as a power of two seconds, with the exponent capped at 8.
                await using var command = new MySqlCommand("UPDATE quote_outbox SET attempts=attempts+1,last_error=@error,available_at=DATE_ADD(CURRENT_TIMESTAMP(6),INTERVAL LEAST(300,POW(2,LEAST(attempts,8))) SECOND) WHERE quote_id=@id", connection);
                command.Parameters.AddWithValue("@id", item.Id);
                command.Parameters.AddWithValue("@error", error.Message.Length > 1000 ? error.Message[..1000] : error.Message);
                await command.ExecuteNonQueryAsync(token);
            }
            throw;
        }
    }
}
