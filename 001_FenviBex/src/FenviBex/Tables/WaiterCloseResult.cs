/*
 * Immutable record returning document, number, status, change amount, printed flag and a message.
 */
namespace FenviBex.Tables
{
public sealed record WaiterCloseResult(
    string Document, string Number, string Status,
    decimal Change, bool Printed, string Message);
}
