/*
 * Immutable records carrying iFood data: tokens and user-code verification details with expiry
 * times, merchants, cancellation reasons, and catalog categories holding their items.
 */
using System;
using System.Collections.Generic;

namespace FenviBex.Data;


public sealed record IfoodToken(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAt);

public sealed record IfoodUserCode(string UserCode, string Verifier, string VerificationUrl, string VerificationUrlComplete, DateTimeOffset ExpiresAt);

public sealed record IfoodMerchant(string Id, string Name);

public sealed record IfoodCancellationReason(string Code, string Description);

public sealed record IfoodRemoteItem(string Id, string Name, string ExternalCode, decimal Price, string Status, string CategoryName);

public sealed record IfoodRemoteCategory(string Id, string Name, List<IfoodRemoteItem> Items);

/// <summary>
/// Raw is optional and defaults to an empty string when the caller passes none.
/// </summary>
public sealed record IfoodStoreStatus(bool Open, string Message, string Raw = "");
