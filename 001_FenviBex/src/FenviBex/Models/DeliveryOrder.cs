/*
 * Models a delivery order, its items and their options, and the status codes it moves through.
 * Source strings decide which platform an order belongs to and who delivers it. Money is derived
 * on read: each item prices its own line, and the order adds up the items and then applies the
 * discount and fee.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace FenviBex.Models;

/// <summary>
/// Status codes are lowercase strings compared exactly, so they must match these constants
/// character for character.
/// </summary>
public static class DeliveryStatus
{
    public const string New = "new";
    public const string Preparing = "preparing";
    public const string Ready = "ready";
    public const string OutForDelivery = "out";
    public const string Delivered = "delivered";
    public const string Paid = "paid";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Cancelled and any unknown code have no case here and come back unchanged, e.g. "cancelled"
    /// is shown as "cancelled".
    /// </summary>
    public static string Label(string status) => status switch
    {
        New => "Novos",
        Ready => "Pronto",
        Preparing => "Em preparo",
        OutForDelivery => "Saiu para entrega",
        Delivered => "Entregue",
        Paid => "Pago",
        _ => status
    };

    /// <summary>
    /// Starts at Preparing, the default Status of a new DeliveryOrder, and has no New step.
    /// </summary>
    public static readonly string[] Flow =
    {
        Preparing,
        Ready,
        OutForDelivery,
        Delivered,
        Paid
    };

    /// <summary>
    /// Same sequence as Flow with New added at the front.
    /// </summary>
    public static readonly string[] IfoodFlow =
    {
        New,
        Preparing,
        Ready,
        OutForDelivery,
        Delivered,
        Paid
    };
}

public sealed class DeliveryOrderItem
{
    public string ProductId { get; set; } = "";
    public string Name { get; set; } = "";
    public decimal Quantity { get; set; } = 1;
    public decimal UnitPrice { get; set; }
    public string ExternalCode { get; set; } = "";
    public string Details { get; set; } = "";
    public decimal ComboDiscount { get; set; }
    public string ComboName { get; set; } = "";
    public string ComboInstanceId { get; set; } = "";
    public int ComboProductId { get; set; }
    public List<DeliveryOrderOption> Options { get; set; } = [];

    /// <summary>
    /// Computed from ProductId and kept out of JSON, so it is never stored or read back.
    /// </summary>
    [JsonIgnore]
    public bool IsLinked => !String.IsNullOrWhiteSpace(ProductId);

    /// <summary>
    /// The line is rounded to 2 places before ComboDiscount is taken off. Math.Round defaults to
    /// banker's rounding, so 2.345 becomes 2.34; for example UnitPrice 3.333 × 3 = 9.999 → 10.00,
    /// and minus a 0.50 discount gives 9.50.
    /// </summary>
    public decimal Total => Math.Round(UnitPrice * Quantity, 2) - ComboDiscount;
}

public sealed record DeliveryOrderOption(string Code, string Name, decimal Quantity)
{
    /// <summary>
    /// Non-numeric or empty codes give null instead of throwing.
    /// </summary>
    public int? ProductId => Int32.TryParse(Code, out var productId) ? productId : null;
}

public sealed class DeliveryOrder
{
    public const string SourceZe = "ze";
    public const string SourceIfood = "ifood";
    public const string SourceNinetyNine = "99food";
    public const string SourceApp = "app";

    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id without hyphens; a deserialized value
    /// replaces it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public int Number { get; set; }
    public string Status { get; set; } = DeliveryStatus.Preparing;
    public string Source { get; set; } = "pdv";
    public string ExternalId { get; set; } = "";
    public string ExternalNumber { get; set; } = "";
    public string ExternalStatus { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.Now;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public string CustomerName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public CustomerData Customer { get; set; }
    public string CustomerDocument { get; set; } = "";
    public List<DeliveryOrderItem> Items { get; set; } = [];
    public decimal Fee { get; set; }
    public decimal Discount { get; set; }
    public string PaymentMethod { get; set; } = "";
    public decimal ChangeFor { get; set; }
    public string Notes { get; set; } = "";
    public string ExternalAlert { get; set; } = "";
    public long? CourierId { get; set; }
    public string CourierName { get; set; } = "";
    public string CreatedBy { get; set; } = "";
    public bool ProductionPrinted { get; set; }
    public DateTimeOffset? ProductionPrintedAt { get; set; }
    public bool IsZe => Source == SourceZe;
    public bool IsIfood => Source == SourceIfood;
    public bool IsNinetyNine => Source == SourceNinetyNine;
    public bool IsApp => Source == SourceApp;
    public bool IsApiMarketplace => IsIfood || IsNinetyNine;
    /// <summary>
    /// Checks iFood, 99Food, Zé, then App; "pdv" and any other source give "".
    /// </summary>
    public string PlatformName => IsIfood ? "iFood" : IsNinetyNine ? "99Food" : IsZe ? "Zé" : IsApp ? "App" : "";
    public bool IsMarketplace => IsZe || IsApiMarketplace;
    public string OrderType { get; set; } = "";
    public decimal ExternalSubsidy { get; set; }
    public decimal ExternalPending { get; set; }
    public bool PaidOnline { get; set; }
    public DateTimeOffset? ConfirmBy { get; set; }
    public DateTimeOffset? ScheduledFor { get; set; }
    public string DeliveredBy { get; set; } = "";
    public decimal ExternalTotal { get; set; }
    public decimal ExternalFee { get; set; }
    public decimal ExternalDiscount { get; set; }
    public DateTimeOffset? DeliveredAt { get; set; }
    public DateTimeOffset? ExpectedAt { get; set; }
    public bool IsTakeout
    {
        get
        {
            // Exact, case-sensitive match, so "takeout" or an empty OrderType counts as false.
            var type = OrderType;
            return type is "TAKEOUT" or "DINE_IN";
        }
    }
    /// <summary>
    /// &amp;&amp; binds tighter than ||. Any order not from iFood or 99Food is true. iFood and
    /// 99Food orders are true only when not takeout and DeliveredBy is exactly "MERCHANT".
    /// </summary>
    public bool OwnCourier => !IsApiMarketplace || !IsTakeout && DeliveredBy == "MERCHANT";
    public string PickupCode { get; set; } = "";
    public decimal ItemsTotal => Items.Sum(i => i.Total);
    /// <summary>
    /// The discount reduces only the items and is clamped at zero before the fee is added. With
    /// items 20, discount 25 and fee 5, the total is 0 + 5 = 5.
    /// </summary>
    public decimal Total => Math.Max(0, ItemsTotal - Discount) + Fee;
}
