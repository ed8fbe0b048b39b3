using System;
using System.Collections.Generic;

namespace FenviBex.Models;

/// <summary>
/// Linha de item lançado na mesa, como devolvida pelo backend
/// (cancelados aparecem com <see cref="Cancelled"/> = <c>true</c>).
///
/// <para><paramref name="ProductionDestinations"/> carrega a lista de
/// destinos de produção do produto; <paramref name="CompositionJson"/>
/// carrega o JSON cru da composição por monitor devolvido pelo backend.
/// Esses campos podem ser <c>null</c>.</para>
/// </summary>
public sealed record TableAttendanceItem(
    string Id,
    int ProductId,
    string Name,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    bool Cancelled,
    IReadOnlyList<string>? ProductionDestinations = null,
    string? CompositionJson = null,
    string? RawSelectionsJson = null);

/// <summary>Seleções cruas (complementos e insumos) gravadas com o item da mesa.</summary>
public sealed record RawSelectionSnapshot(
    IReadOnlyList<SelectedComplementSnapshot> Complements,
    IReadOnlyList<SelectedInputSnapshot> Inputs);

/// <summary>
/// Item do pedido a enviar para lançamento na mesa.
///
/// <para><paramref name="ProductionDestinations"/> e
/// <paramref name="CompositionJson"/> seguem a mesma semântica de
/// <see cref="TableAttendanceItem"/> e podem ser <c>null</c>.</para>
/// </summary>
public sealed record NewTableItem(
    string ProductSyncUuid,
    int ProductId,
    string Barcode,
    string Name,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    string? Notes = null,
    long? WaiterId = null,
    string? WaiterName = null,
    IReadOnlyList<string>? ProductionDestinations = null,
    string? CompositionJson = null);

/// <summary>
/// Payload mínimo para imprimir uma ordem de produção de item de mesa
/// (inclusões e cancelamentos) numa impressora da cozinha/bar.
/// </summary>
public sealed record TableProductionPrintPayload(
    string Type,
    string? TableNumber,
    string? Sector,
    string? OperatorName,
    string ItemName,
    string? Unit,
    decimal Quantity,
    string? Notes,
    string? LogicalDestination,
    DateTimeOffset IssuedAt);
