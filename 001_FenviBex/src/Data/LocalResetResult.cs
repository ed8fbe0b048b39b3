/*
 * Carries a success flag, a message and an optional backup path.
 */
using System.IO.Compression;
using MySqlConnector;

namespace FenviBex.Data;

public sealed record LocalResetResult(bool Success, string Message, string BackupPath = "");
