/*
 * Reports how opening a table turned out: success carries code "OPENED" and the attendance, while
 * rejection carries the given code and a null attendance.
 */
using FenviBex.Models;

namespace FenviBex.Tables;

public sealed record TableOpenResult(bool Success, string Code, TableAttendance? Attendance)
{
    public static TableOpenResult Opened(TableAttendance attendance) => new(true, "OPENED", attendance);

    public static TableOpenResult Rejected(string code) => new(false, code, null);
}
