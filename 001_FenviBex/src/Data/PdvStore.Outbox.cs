/*
 * Keeps a local SQLite outbox of events and fiscal uploads waiting for a relay, and reads and
 * settles it. Writers add events inside their own transaction, senders page through unsent rows by
 * sequence, and each acknowledgement or failure is recorded with MarkAsync or MarkFiscalAsync.
 * Confirmed events are deleted. Their receivable ledger rows and fiscal markers are updated in
 * step. Read helpers turn the backlog into labelled, summarised rows and count fiscal documents
 * still in contingency.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using FenviBex;
using FenviBex.Models;

namespace FenviBex.Data;

public sealed partial class PdvStore
{
    /// <summary>
    /// Uses the caller's connection and transaction so the event commits or rolls back together
    /// with the business write that produced it. The created time is stored as a UTC round-trip
    /// ("O") string, which ReadPendingDetailsAsync parses back.
    /// </summary>
    static async Task InsertEventAsync(SqliteConnection c, SqliteTransaction tx, string id, string kind, string payload)
    { await using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText="INSERT INTO events(id,kind,payload,created) VALUES($id,$kind,$payload,$now)";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$kind",kind);cmd.Parameters.AddWithValue("$payload",payload);cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));await cmd.ExecuteNonQueryAsync();}

    /// <summary>
    /// One-time cleanup. INSERT OR IGNORE affects one row only when the marker key is absent, so
    /// the delete of sent events runs on the first call and never again. The marker and the delete
    /// share one transaction, so a failure leaves neither behind.
    /// </summary>
    static async Task PurgeConfirmedEventsAsync(SqliteConnection connection)
    {
        await using var tx = connection.BeginTransaction();
        await using var marker = connection.CreateCommand();
        marker.Transaction = tx;
        marker.CommandText = "INSERT OR IGNORE INTO state(key,value) VALUES('confirmed-events-purged-v1',$now)";
        marker.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        if (await marker.ExecuteNonQueryAsync() == 1)
        {
            await using var purge = connection.CreateCommand();
            purge.Transaction = tx;
            purge.CommandText = "DELETE FROM events WHERE sent IS NOT NULL";
            await purge.ExecuteNonQueryAsync();
        }
        await tx.CommitAsync();
    }
    /// <summary>
    /// Keyset paging: the caller passes the highest sequence it has already handled and gets the
    /// next 100 unsent events in ascending order. With the default 0, the first page starts at the
    /// lowest sequence above zero.
    /// </summary>
    public async Task<List<PendingEvent>> PendingAsync(long afterSequence = 0)
    { await using var c=await OpenAsync();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT sequence,id,kind,payload FROM events WHERE sent IS NULL AND sequence>$after ORDER BY sequence LIMIT 100";cmd.Parameters.AddWithValue("$after",afterSequence);await using var r=await cmd.ExecuteReaderAsync();var result=new List<PendingEvent>();while(await r.ReadAsync())result.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3)));return result;}

    /// <summary>
    /// A created value that fails to parse shows as null rather than throwing, and a NULL error
    /// becomes an empty string.
    /// </summary>
    public async Task<List<PendingEventDetail>> ReadPendingDetailsAsync()
    {
        await using var c=await OpenAsync();await using var cmd=c.CreateCommand();
        // Ascending + LIMIT shows the first unsent items. Reverse ordering hid the oldest backlog.
        cmd.CommandText="SELECT sequence,kind,payload,created,error FROM events WHERE sent IS NULL ORDER BY sequence LIMIT 200";
        await using var r=await cmd.ExecuteReaderAsync();var result=new List<PendingEventDetail>();
        while(await r.ReadAsync())
        {
            var kind=r.GetString(1);
            result.Add(new(
                r.GetInt64(0),
                kind,
                PendingKindLabel(kind),
                DateTimeOffset.TryParse(r.GetString(3),out var created)?created.ToLocalTime():null,
                PendingSummary(r.GetString(2)),
                r.IsDBNull(4)?"":r.GetString(4)));
        }
        return result;
    }

    /// <summary>
    /// Portuguese display labels for known kinds. Any other kind is shown as its raw value.
    /// </summary>
    static string PendingKindLabel(string kind) => kind switch
    {
        "sale" => "Venda",
        "sale_cancellation" => "Cancelamento de venda",
        "customer" => "Cadastro de cliente",
        "cash_operation" => "Operação de caixa",
        "receivable_payment" => "Recebimento de conta (fiado)",
        "exchange" => "Troca",
        "manual_credit" => "Crédito manual",
        "permission_grant" => "Autorização de permissão",
        "action_log" => "Registro de ação",
        _ => kind
    };

    /// <summary>
    /// Builds a one-line summary joined with " · " from whichever known fields the payload has. For
    /// {"saleNumber":12,"total":35.5} it yields "Nº 12 · R$ 35,50". A payload that is not a JSON
    /// object gives "", and so does malformed JSON.
    /// </summary>
    static string PendingSummary(string payload)
    {
        try
        {
            using var document=JsonDocument.Parse(payload);var root=document.RootElement;
            // Strings are returned as is, numbers as their raw JSON text (so 12 becomes "12"), and
            // any other kind or a missing property as "".
            string Text(string name)=>root.TryGetProperty(name,out var value)?value.ValueKind switch{JsonValueKind.String=>value.GetString()??"",JsonValueKind.Number=>value.GetRawText(),_=>""}:"";
            // Formats with pt-BR grouping and two decimals. Zero, non-numeric or missing values
            // give "", so the caller falls back from total to amount.
            string Money(string name)=>root.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetDecimal(out var amount)&&amount!=0m?"R$ "+amount.ToString("N2",CultureInfo.GetCultureInfo("pt-BR")):"";
            if(root.ValueKind!=JsonValueKind.Object)return "";
            var customer=root.TryGetProperty("customer",out var c)&&c.ValueKind==JsonValueKind.Object&&c.TryGetProperty("name",out var cn)&&cn.ValueKind==JsonValueKind.String?(cn.GetString()??""):"";
            var parts=new List<string>();
            var content=Text("content");
            // Content takes the place of the permission text. The permission is shown only when
            // there is no content.
            if(content is{Length:>0})parts.Add(content);
            else
            {
                var permission=Text("permission");
                if(permission is{Length:>0})parts.Add("Permissão "+permission);
            }
            if(Text("type")=="item_cancelado")parts.Add("Item cancelado");
            else if(Text("type")=="cupom_cancelado")parts.Add("Cupom cancelado");
            var op=Text("operatorName");
            if(op is{Length:>0})parts.Add("Operador: "+op);
            var auth=Text("authorizerName");
            // The authorizer is left out when it matches the operator, so the name does not appear
            // twice.
            if(auth is{Length:>0}&&auth!=Text("operatorName"))parts.Add("Autorizado por: "+auth);
            var saleNumber=Text("saleNumber");
            if(saleNumber is{Length:>0}&&saleNumber!="0")parts.Add("Nº "+saleNumber);
            var name=Text("name");
            if(name is{Length:>0})parts.Add(name);
            if(customer.Length>0)parts.Add(customer);
            var type=Text("type");
            // The two cancellation types already appear as fixed labels above, so only other type
            // values are added raw here.
            if(type is{Length:>0}&&type!="item_cancelado"&&type!="cupom_cancelado")parts.Add(type);
            var total=Money("total");
            if(total is{Length:>0})parts.Add(total);
            else{var amount=Money("amount");if(amount is{Length:>0})parts.Add(amount);}
            var reason=Text("reason");
            if(reason is{Length:>0})parts.Add(reason);
            return string.Join(" · ",parts);
        }
        catch(JsonException){return "";}
    }
    /// <summary>
    /// Counts every unsent event, not just the 100 that one PendingAsync page returns.
    /// </summary>
    public async Task<int> PendingCountAsync()
    { await using var c=await OpenAsync();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT COUNT(*) FROM events WHERE sent IS NULL";return Convert.ToInt32(await cmd.ExecuteScalarAsync());}
    /// <summary>
    /// A confirmed event is deleted outright. A failed one stays queued with its error. The command
    /// is reused for the ledger statements, which is why the parameters are cleared and added
    /// again. The bool result reports only whether the ledger update changed rows, not whether the
    /// events statement did.
    /// </summary>
    public async Task<bool> MarkAsync(string id,bool sent,string error="")
    { await using var c=await OpenAsync();await using var cmd=c.CreateCommand();cmd.CommandText=sent?"DELETE FROM events WHERE id=$id":"UPDATE events SET sent=NULL,error=$error WHERE id=$id";cmd.Parameters.AddWithValue("$id",id);if(!sent)cmd.Parameters.AddWithValue("$error",error);await cmd.ExecuteNonQueryAsync();cmd.Parameters.Clear();
        // Receivable audit events share their primary key with the durable payment row. Reflect the
        // relay acknowledgement back into the dedicated ledger so reinstall replay/reconciliation can
        // distinguish a confirmed audit from a registro that is waiting for the relay again.
        cmd.CommandText=sent?"UPDATE credit_titles SET synced_at=$now,last_error='' WHERE sale_id=$id AND synced_at IS NULL; UPDATE receivable_payments SET synced_at=$now,last_error='' WHERE id=$id AND synced_at IS NULL":"UPDATE credit_titles SET last_error=$error WHERE sale_id=$id AND synced_at IS NULL; UPDATE receivable_payments SET last_error=$error WHERE id=$id AND synced_at IS NULL";cmd.Parameters.AddWithValue("$id",id);cmd.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));cmd.Parameters.AddWithValue("$error",error.Length==0?"Falha sem mensagem":error);return await cmd.ExecuteNonQueryAsync()>0;}
    /// <summary>
    /// Same sequence paging as PendingAsync, in pages of 25. Rows that failed before are included
    /// again, because a failure only records an error.
    /// </summary>
    public async Task<List<PendingFiscalUpload>> PendingFiscalAsync(long afterSequence = 0)
    { await using var c=await OpenAsync();await using var cmd=c.CreateCommand();cmd.CommandText="SELECT sequence,id,kind,xml_path,xml_hash,payload FROM fiscal_sync_queue WHERE sequence>$after ORDER BY sequence LIMIT 25";cmd.Parameters.AddWithValue("$after",afterSequence);await using var r=await cmd.ExecuteReaderAsync();var result=new List<PendingFiscalUpload>();while(await r.ReadAsync())result.Add(new(r.GetInt64(0),r.GetString(1),r.GetString(2),r.GetString(3),r.GetString(4),r.GetString(5)));return result;}
    /// <summary>
    /// On success the fiscal-uploaded marker is written before the delete, because it reads
    /// fiscal_document_id from the queue row that the delete removes. Both steps share one
    /// transaction. An unknown id inserts no marker and deletes nothing.
    /// </summary>
    public async Task MarkFiscalAsync(string id,bool sent,string error="")
    { await using var c=await OpenAsync();await using var tx=c.BeginTransaction();if(sent){await using var marker=c.CreateCommand();marker.Transaction=tx;marker.CommandText="INSERT OR REPLACE INTO state(key,value) SELECT 'fiscal-uploaded|'||fiscal_document_id,$now FROM fiscal_sync_queue WHERE id=$id";marker.Parameters.AddWithValue("$id",id);marker.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));await marker.ExecuteNonQueryAsync();}await using var cmd=c.CreateCommand();cmd.Transaction=tx;cmd.CommandText=sent?"DELETE FROM fiscal_sync_queue WHERE id=$id":"UPDATE fiscal_sync_queue SET error=$error WHERE id=$id";cmd.Parameters.AddWithValue("$id",id);if(!sent)cmd.Parameters.AddWithValue("$error",error);await cmd.ExecuteNonQueryAsync();await tx.CommitAsync();}
    public async Task<FiscalContingencySummary> ReadFiscalContingencySummaryAsync()
    {
        await using var c=await OpenAsync();await using var cmd=c.CreateCommand();
        // Counts distinct contingency documents whose sale is not cancelled, with the oldest
        // created_at. The aggregate always returns one row: with no matches the count is 0 and the
        // oldest date is null.
        cmd.CommandText="SELECT COUNT(DISTINCT d.id),MIN(d.created_at) FROM fiscal_documents d JOIN sales s ON s.id=d.sale_id WHERE s.status<>'cancelada' AND d.status IN ('contingencia_gerada','contingencia_pendente_envio','contingencia_sem_resposta','contingencia_rejeitada')";
        await using var r=await cmd.ExecuteReaderAsync();await r.ReadAsync();var count=r.GetInt32(0);DateTimeOffset? oldest=r.IsDBNull(1)?null:DateTimeOffset.Parse(r.GetString(1));
        return new FiscalContingencySummary(count,oldest);
    }
}
