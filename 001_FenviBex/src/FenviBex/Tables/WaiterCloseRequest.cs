/*
 * Immutable record grouping a close identifier, service-charge flag, expected total, print flag
 * and payment list.
 */
using System.Collections.Generic;

namespace FenviBex.Tables
{
public sealed record WaiterCloseRequest(
    string CloseId, bool ServiceCharge, decimal ExpectedTotal,
    bool Print, IReadOnlyList<WaiterPayment> Payments);
}
