using Microsoft.Data.Sqlite;

namespace FenviBex.Data;

public sealed class LocalDatabase
{
    private readonly string _connectionString;

    public LocalDatabase()
    {
        var folder = LocalPaths.Data;
        Directory.CreateDirectory(folder);
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(folder, "pdv-local.db3"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);

        const string sql = @"PRAGMA journal_mode = WAL;
PRAGMA foreign_keys = ON;
CREATE TABLE IF NOT EXISTS empresa_config (id INTEGER PRIMARY KEY CHECK (id = 1), razao_social TEXT NOT NULL DEFAULT '', nome_fantasia TEXT NOT NULL DEFAULT '', cnpj TEXT NOT NULL DEFAULT '', inscricao_estadual TEXT NOT NULL DEFAULT '', certificado_path TEXT NOT NULL DEFAULT '', certificado_senha_protegida TEXT NOT NULL DEFAULT '', serie INTEGER NOT NULL DEFAULT 1, ambiente INTEGER NOT NULL DEFAULT 2, atualizado_em TEXT NOT NULL);
INSERT OR IGNORE INTO empresa_config(id, atualizado_em) VALUES (1, $now);
CREATE TABLE IF NOT EXISTS produto (id INTEGER PRIMARY KEY, codigo TEXT NOT NULL UNIQUE, descricao TEXT NOT NULL, preco REAL NOT NULL DEFAULT 0, estoque REAL NOT NULL DEFAULT 0, unidade TEXT NOT NULL DEFAULT 'UN', ncm TEXT NOT NULL DEFAULT '', cest TEXT NOT NULL DEFAULT '', cfop TEXT NOT NULL DEFAULT '', cst_icms TEXT NOT NULL DEFAULT '', csosn TEXT NOT NULL DEFAULT '', cst_pis TEXT NOT NULL DEFAULT '', cst_cofins TEXT NOT NULL DEFAULT '', origem INTEGER NOT NULL DEFAULT 0, imagem_path TEXT NOT NULL DEFAULT '', atualizado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS cliente (id INTEGER PRIMARY KEY, documento TEXT NOT NULL DEFAULT '', nome TEXT NOT NULL, atualizado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS usuario (id INTEGER PRIMARY KEY, nome TEXT NOT NULL, perfil TEXT NOT NULL, ativo INTEGER NOT NULL DEFAULT 1, atualizado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS departamento (id INTEGER PRIMARY KEY, nome TEXT NOT NULL, atualizado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS forma_pagamento (id INTEGER PRIMARY KEY, nome TEXT NOT NULL, tipo TEXT NOT NULL, atualizado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS venda (id TEXT PRIMARY KEY, numero INTEGER, serie INTEGER, status_fiscal TEXT NOT NULL, contingencia INTEGER NOT NULL DEFAULT 0, chave TEXT NOT NULL DEFAULT '', protocolo TEXT NOT NULL DEFAULT '', data_processamento TEXT NOT NULL DEFAULT '', total REAL NOT NULL DEFAULT 0, criado_em TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS venda_item (id TEXT PRIMARY KEY, venda_id TEXT NOT NULL, produto_id INTEGER NOT NULL, codigo TEXT NOT NULL, descricao TEXT NOT NULL, ncm TEXT NOT NULL DEFAULT '', cfop TEXT NOT NULL DEFAULT '', quantidade REAL NOT NULL, preco_unitario REAL NOT NULL, total REAL NOT NULL, FOREIGN KEY(venda_id) REFERENCES venda(id));
CREATE TABLE IF NOT EXISTS xml_local (id INTEGER PRIMARY KEY AUTOINCREMENT, venda_id TEXT NOT NULL, tipo TEXT NOT NULL, caminho TEXT NOT NULL, hash_sha256 TEXT NOT NULL DEFAULT '', criado_em TEXT NOT NULL, FOREIGN KEY(venda_id) REFERENCES venda(id));
CREATE TABLE IF NOT EXISTS totalizadores2_outbox (id INTEGER PRIMARY KEY AUTOINCREMENT, venda_id TEXT NOT NULL UNIQUE, chave TEXT NOT NULL DEFAULT '', numero INTEGER, serie INTEGER, protocolo TEXT NOT NULL DEFAULT '', status_fiscal TEXT NOT NULL, data_processamento TEXT NOT NULL DEFAULT '', criado_em TEXT NOT NULL, enviado_em TEXT NULL);";

        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // This value is used only when the empresa_config row is first inserted; on later runs
        // INSERT OR IGNORE leaves the old timestamp.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
