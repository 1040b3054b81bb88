/*
 * Routes the process by its command-line arguments. The two-argument forms either sync the remote
 * policy and write a JSON status to the given path, or install a managed policy read from a JSON
 * file. Otherwise it runs a self-test, a UI test or the normal browser window.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;

namespace BrowserSeguro;

public sealed class ManagedPolicy
{
    public string ServerUrl { get; set; } = "https://browser.example/browser-admin/";
    public string AccountEmail { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Token { get; set; } = "";
    public int Revision { get; set; }
    public bool Revoked { get; set; }
    public bool Pending { get; set; }
    public SignedPolicy? SignedPolicy { get; set; }
    /// <summary>
    /// Excluded from JSON, so the install file cannot set it; only code in this assembly can assign
    /// it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool Verified { get; internal set; }
    public Policy Policy { get; set; } = new();
}
internal sealed class PolicyEnvelope
{
    public int Revision { get; set; }
    public bool Pending { get; set; }
    public bool Revoked { get; set; }
    public string AccountEmail { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Token { get; set; } = "";
    public Policy Policy { get; set; } = new();
    public SignedPolicy? SignedPolicy { get; set; }
}
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if(args.Length==2&&args[0]=="--check-managed-policy")
        {
            var remote=new RemotePolicy(true);var changed=remote.Sync().GetAwaiter().GetResult();
            // localAllowed carries the value Sync returned; revision and revoked serialize as null
            // when there is no current policy.
            File.WriteAllText(args[1],JsonSerializer.Serialize(new{remote=remote.Current!=null,revision=remote.Current?.Revision,revoked=remote.Current?.Revoked,localAllowed=changed}));
            return 0;
        }
        if(args.Length==2&&args[0]=="--install-managed-policy")
        {
            var install=JsonSerializer.Deserialize<ManagedPolicy>(File.ReadAllText(args[1]))
                ?? throw new FormatException("Vínculo inválido.");
            // The install file is deleted only after Install returns; if Install throws, the file
            // stays.
            RemotePolicy.Install(install);File.Delete(args[1]);return 0;
        }
        if(args.Contains("--self-test"))return SelfTest.Run();
        var app=new Application();
        // Any UI-thread exception is marked handled, shows the message, then ends the app with
        // exit code 1 instead of continuing.
        app.DispatcherUnhandledException+=(_,e)=>{MessageBox.Show("A operação falhou. O navegador será fechado para manter as regras de proteção.","Browser_Seguro");e.Handled=true;app.Shutdown(1);};
        if(args.Contains("--ui-test"))
        {
            // The last argument is taken as the output folder, which is created if absent; the
            // window gets a subfolder of it.
            var output=Path.GetFullPath(args[^1]);Directory.CreateDirectory(output);
            var testWindow=new MainWindow(true,Path.Combine(output,"webview-test"));
            testWindow.Loaded+=async(_,_)=>{await Task.Delay(300);await testWindow.RunUiTest(output);};
            return app.Run(testWindow);
        }
        return app.Run(new MainWindow());
    }
}
