/*
 * Manages sectors of numbered tables in MySQL: it lists active sectors with their active-table
 * counts, creates or edits a sector's numeric range, and deactivates a sector. Saving first
 * validates the candidate against the other listed sectors through TableSectorPolicy. It then
 * repeats the overlap check inside a serializable transaction with row locks, writes the sector,
 * and upserts one table row per number in the range. Edits and deletes stop when an affected table
 * has an active attendance, and both roll back on any exception.
 */
using System.Data;
using MySqlConnector;
using FenviBex.Models;
namespace FenviBex.Tables;
public sealed class TableSectorRepository
{
private readonly ITableDatabaseConnectionFactory connectionFactory;
public TableSectorRepository(ITableDatabaseConnectionFactory connectionFactory){this.connectionFactory=connectionFactory;}
public async Task<IReadOnlyList<TableSector>> ListAsync(CancellationToken cancellationToken=default)
{await using var connection=await connectionFactory.OpenAsync(cancellationToken);
// The is_active filter sits in the ON clause of the LEFT JOIN, so a sector with no active tables
// still appears, with a count of zero.
await using var command=new MySqlCommand("SELECT s.sector_id,s.name,s.range_start,s.range_end,COUNT(t.table_id)\n  FROM table_sectors s LEFT JOIN tables t ON t.sector_id=s.sector_id AND t.is_active=1\n WHERE s.is_active=1 GROUP BY s.sector_id,s.name,s.range_start,s.range_end\n ORDER BY s.range_start,s.name",connection);
var result=new List<TableSector>();await using var reader=await command.ExecuteReaderAsync(cancellationToken);
while(await reader.ReadAsync(cancellationToken))result.Add(new(reader.GetInt64(0),reader.GetString(1),reader.GetInt32(2),reader.GetInt32(3),reader.GetInt32(4)));
return result;
}
public async Task<long> SaveAsync(long? sectorId,string name,int rangeStart,int rangeEnd,CancellationToken cancellationToken=default)
{name=(name??"").Trim();var existing=await ListAsync(cancellationToken);
// The table count is derived from the inclusive range, e.g. 10 to 19 gives 10; a new sector uses
// id 0 here.
var candidate=new TableSector(sectorId??0,name,rangeStart,rangeEnd,rangeEnd-rangeStart+1);
// Leaving out the sector being edited stops its old range from clashing with its new one.
var validation=TableSectorPolicy.Validate([..existing.Where(item=>item.SectorId!=sectorId),candidate]);if(validation!=null)throw new InvalidOperationException(validation);
await using var connection=await connectionFactory.OpenAsync(cancellationToken);
await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
try
{
// The policy check ran outside the transaction, so overlap is checked again here, and FOR UPDATE
// locks any conflicting rows. Two ranges overlap unless one ends before the other starts, e.g.
// 1–10 and 10–20 share 10.
await using(var overlap=new MySqlCommand("SELECT sector_id FROM table_sectors\n WHERE is_active=1 AND (@sectorId IS NULL OR sector_id<>@sectorId)\n   AND NOT(range_end<@start OR range_start>@end) FOR UPDATE",connection,transaction))
{overlap.Parameters.AddWithValue("@sectorId",(object?)sectorId??DBNull.Value);overlap.Parameters.AddWithValue("@start",rangeStart);overlap.Parameters.AddWithValue("@end",rangeEnd);
if(await overlap.ExecuteScalarAsync(cancellationToken)!=null)throw new InvalidOperationException("A faixa informada se sobrepõe a outro setor.");}
if(sectorId.HasValue)
{
    // Table numbers are stored as text and cast to unsigned for comparison; an occupied table that
    // would fall outside the new range blocks the edit.
    await using(var blocked=new MySqlCommand("SELECT COUNT(*) FROM tables t JOIN table_attendances a ON a.active_table_id=t.table_id\n WHERE t.sector_id=@sectorId AND (CAST(t.number AS UNSIGNED)<@start OR CAST(t.number AS UNSIGNED)>@end)",connection,transaction))
    {blocked.Parameters.AddWithValue("@sectorId",sectorId.Value);blocked.Parameters.AddWithValue("@start",rangeStart);blocked.Parameters.AddWithValue("@end",rangeEnd);
    if(Convert.ToInt32(await blocked.ExecuteScalarAsync(cancellationToken))>0)throw new InvalidOperationException("Existem mesas ocupadas fora da nova faixa do setor.");}
    await using var update=new MySqlCommand("UPDATE table_sectors SET name=@name,range_start=@start,range_end=@end,is_active=1 WHERE sector_id=@id",connection,transaction);
    update.Parameters.AddWithValue("@name",name);update.Parameters.AddWithValue("@start",rangeStart);update.Parameters.AddWithValue("@end",rangeEnd);update.Parameters.AddWithValue("@id",sectorId.Value);
    // Any count other than one is treated as a missing sector, and the catch below rolls back.
    if(await update.ExecuteNonQueryAsync(cancellationToken)!=1)throw new KeyNotFoundException("Setor não encontrado.");
    // Tables outside the new range are marked inactive rather than deleted.
    await using(var deactivate=new MySqlCommand("UPDATE tables SET is_active=0 WHERE sector_id=@id AND (CAST(number AS UNSIGNED)<@start OR CAST(number AS UNSIGNED)>@end)",connection,transaction))
    {deactivate.Parameters.AddWithValue("@id",sectorId.Value);deactivate.Parameters.AddWithValue("@start",rangeStart);deactivate.Parameters.AddWithValue("@end",rangeEnd);await deactivate.ExecuteNonQueryAsync(cancellationToken);}
}
else
{
    // LastInsertedId supplies the new sector's id to the table upsert below.
    await using(var insert=new MySqlCommand("INSERT INTO table_sectors(name,range_start,range_end,is_active) VALUES(@name,@start,@end,1)",connection,transaction))
    {insert.Parameters.AddWithValue("@name",name);insert.Parameters.AddWithValue("@start",rangeStart);insert.Parameters.AddWithValue("@end",rangeEnd);await insert.ExecuteNonQueryAsync(cancellationToken);sectorId=insert.LastInsertedId;}
}
// One statement runs per number, so a range of 1 to 5 issues five. On a duplicate key, the
// existing table row is moved to this sector, renamed and reactivated.
for(int number=rangeStart;number<=rangeEnd;number++)
{await using var upsert=new MySqlCommand("INSERT INTO tables(sector_id,number,name,is_active) VALUES(@sectorId,@number,@name,1)\nON DUPLICATE KEY UPDATE sector_id=VALUES(sector_id),name=VALUES(name),is_active=1",connection,transaction);
upsert.Parameters.AddWithValue("@sectorId",sectorId.Value);upsert.Parameters.AddWithValue("@number",number.ToString());upsert.Parameters.AddWithValue("@name",$"Mesa {number}");await upsert.ExecuteNonQueryAsync(cancellationToken);}
await transaction.CommitAsync(cancellationToken);return sectorId.Value;
}catch{await transaction.RollbackAsync(CancellationToken.None);throw;}
}
public async Task DeleteAsync(long sectorId,CancellationToken cancellationToken=default)
{await using var connection=await connectionFactory.OpenAsync(cancellationToken);
await using var transaction=await connection.BeginTransactionAsync(IsolationLevel.Serializable,cancellationToken);
try
{await using var active=new MySqlCommand("SELECT COUNT(*) FROM tables t JOIN table_attendances a ON a.active_table_id=t.table_id WHERE t.sector_id=@id",connection,transaction);
// Deletion is refused while any table of the sector is referenced by an attendance.
active.Parameters.AddWithValue("@id",sectorId);if(Convert.ToInt32(await active.ExecuteScalarAsync(cancellationToken))>0)throw new InvalidOperationException("O setor possui mesas com atendimento ativo.");
// Tables are deactivated before the sector inside the same transaction. Nothing is physically
// removed.
await using(var tables=new MySqlCommand("UPDATE tables SET is_active=0 WHERE sector_id=@id",connection,transaction)){tables.Parameters.AddWithValue("@id",sectorId);await tables.ExecuteNonQueryAsync(cancellationToken);}
await using(var sector=new MySqlCommand("UPDATE table_sectors SET is_active=0 WHERE sector_id=@id",connection,transaction)){sector.Parameters.AddWithValue("@id",sectorId);if(await sector.ExecuteNonQueryAsync(cancellationToken)!=1)throw new KeyNotFoundException("Setor não encontrado.");}
await transaction.CommitAsync(cancellationToken);
}catch{await transaction.RollbackAsync(CancellationToken.None);throw;}
}
}
