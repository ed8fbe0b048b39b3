using System.Net.Http.Json;
using System.Text.Json;
using FenviBex.Models;

namespace FenviBex.Data;

/// <summary>Resultado do envio do cardápio ao iFood. Sent conta os itens enviados com
/// sucesso; Errors lista as falhas.</summary>
public sealed record IfoodCatalogResult(int Sent, List<string> Errors);
