/*
 * Maps a table status to the operations it allows: item changes and transfers only while Occupied,
 * reopening only while InConference, and closing from either of those states.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public static class TableStatePolicy
{
    public static bool CanAddItem(TableStatus status) => status == TableStatus.Occupied;
    public static bool CanRemoveItem(TableStatus status) => status == TableStatus.Occupied;
    public static bool CanTransfer(TableStatus status) => status == TableStatus.Occupied;
    public static bool CanReopen(TableStatus status) => status == TableStatus.InConference;
    public static bool CanStartClosing(TableStatus status) =>
        status is TableStatus.Occupied or TableStatus.InConference;
}
