// Stand-in for MAUI's colours (Microsoft.Maui.Graphics): only the colour the app names.
namespace Microsoft.Maui.Graphics;

/// <summary>
/// Unlike MAUI's Color, this has no alpha.
/// </summary>
public sealed record Color(float Red, float Green, float Blue);

public static class Colors
{
    public static readonly Color White = new(1, 1, 1);
}
