/*
 * Immutable record pairing a payment method identifier with a decimal amount.
 */
namespace FenviBex.Tables
{
public sealed record WaiterPayment(int MethodId, decimal Amount);
}
