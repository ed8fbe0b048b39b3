namespace FenviBex.Tables;

/// <summary>Opção configurada no cadastro de grupo de complementos/adicionais.</summary>
public sealed record WaiterOption(string Id, string Name, decimal Price);

/// <summary>Grupo de complementos/adicionais com regras mínima e máxima de seleção.</summary>
public sealed record WaiterGroup(string Id, string Name, int Min, int Max, IReadOnlyList<WaiterOption> Options);
