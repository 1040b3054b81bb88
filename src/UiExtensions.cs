namespace BrowserSeguro;

internal static class UiExtensions
{
    /// <summary>Runs configure on value and returns it, for one-expression setup of a new control.</summary>
    internal static T With<T>(this T value, Action<T> configure)
    {
        configure(value);
        return value;
    }
}
