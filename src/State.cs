namespace BrowserSeguro;

/// <summary>
/// The local access password's verifier and the stored policy, saved protected in state.dat.
/// </summary>
internal sealed class State
{
    public Policy Policy { get; set; } = new();
    public byte[] Salt { get; set; } = [];
    public byte[] Hash { get; set; } = [];
    public int Iterations { get; set; }
}
