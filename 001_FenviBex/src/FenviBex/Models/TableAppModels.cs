/*
 * Immutable positional records carrying table orders, table calls, registered devices and a store
 * backup, with no validation or behavior beyond compiler-generated equality.
 */
namespace FenviBex.Models;

/// <summary>
/// Total is stored next to Items, not computed from them, so nothing here keeps the two consistent.
/// </summary>
public sealed record TableAppOrder(
    string OrderId,
    string DeviceId,
    string DeviceName,
    string TableNumber,
    IReadOnlyList<TableAppOrderItem> Items,
    decimal Total,
    string Status,
    DateTimeOffset CreatedAt,
    string OperatorName);

public sealed record TableAppCall(
    string CallId,
    string DeviceId,
    string DeviceName,
    string TableNumber,
    string Kind,
    DateTimeOffset CreatedAt);

/// <summary>
/// LastSeenAt is nullable, so a device can exist with no recorded last sighting.
/// </summary>
public sealed record TableAppDevice(
    string DeviceId,
    string Name,
    DateTimeOffset CreatedAt,
    DateTimeOffset? LastSeenAt,
    string LastTable);

public sealed record TableAppBackupDevice(
    string DeviceId,
    string Name,
    string TokenHash,
    DateTimeOffset CreatedAt);

/// <summary>
/// Devices keeps each device's TokenHash with the store's AdminPinHash; empty lists or strings pass
/// through unchecked.
/// </summary>
public sealed record TableAppBackup(
    string StoreId,
    string AdminPinHash,
    IReadOnlyList<TableAppBackupDevice> Devices);
