/*
 * Defines named delivery price ranges and per-range product prices linked by RangeId.
 */
namespace FenviBex.Models;

public sealed class DeliveryPriceRange
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class ProductDeliveryPrice
{
    public int RangeId { get; set; }
    public decimal Price { get; set; }
}
