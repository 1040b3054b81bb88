namespace BrowserSeguro;

internal sealed class MyPasswordsService
{
    internal const int MinimumMasterLength = 9;
}
