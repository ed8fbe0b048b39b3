/*
 * Associates a product id with a complement id and an Order value.
 */
namespace FenviBex.Models;

public sealed record ProductComplementLink(int ProductId, int ComplementId, int Order);
