/*
 * Holds one customer's registration fields, with defaults that keep every string non-null, and
 * provides a shallow copy plus a lookup key picked by priority.
 */
using System;

namespace FenviBex.Models;

public sealed class CustomerData
{
    public long RemoteId { get; set; } = 0;
    public string LocalId { get; set; } = "";
    public bool Blocked { get; set; } = false;
    public string Email { get; set; } = "";
    public string CityCode { get; set; } = "";
    public string Type { get; set; } = "cpf";
    public string Document { get; set; } = "";
    public string Name { get; set; } = "";
    public string TradeName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string IndIEDest { get; set; } = "9";
    public string Ie { get; set; } = "";
    public string Cep { get; set; } = "";
    public string Street { get; set; } = "";
    public string Number { get; set; } = "";
    public string District { get; set; } = "";
    public string City { get; set; } = "";
    public string Uf { get; set; } = "";
    public string Complement { get; set; } = "";
    public decimal CreditLimit { get; set; }

    /// <summary>
    /// The copy is shallow, but every property is a string, number or bool, so changing the copy
    /// never alters the original.
    /// </summary>
    public CustomerData Clone() => (CustomerData)MemberwiseClone();

    /// <summary>
    /// Returns the first identifier that is set: Document as is, then "local:" plus LocalId, then
    /// "id:" plus a positive RemoteId (RemoteId 42 gives "id:42"). The prefixes keep LocalId "7"
    /// and RemoteId 7 from sharing a key. Returns "" when none is set, and a null customer throws.
    /// </summary>
    public static string KeyOf(CustomerData customer)
    {
        if (!String.IsNullOrWhiteSpace(customer.Document))
            return customer.Document;
        if (!String.IsNullOrWhiteSpace(customer.LocalId))
            return "local:" + customer.LocalId;
        if (customer.RemoteId > 0)
            return "id:" + customer.RemoteId.ToString();
        return "";
    }
}
