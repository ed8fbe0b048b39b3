/*
 * Department record; only ImagePath can change after initialization.
 */
namespace FenviBex.Data;

public sealed class LocalDepartment
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string ImagePath { get; set; } = "";
    public string ImageVersion { get; init; } = "";
}
