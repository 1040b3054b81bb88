/*
 * Builds an update record from a JSON document only after strict checks, throwing on any failure.
 * The version must be three dotted numbers, exactly one file entry must carry the installer name
 * built from it, and that entry's URL, hash and size are validated.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace BrowserSeguro;

internal sealed record BrowserUpdate(string Version,string Url,string Hash,long Bytes)
{
 internal static BrowserUpdate Parse(JsonElement doc)
 {
  string version=doc.GetProperty("version").GetString()!;
  if(!Regex.IsMatch(version,@"^\d{1,4}\.\d{1,4}\.\d{1,4}$"))throw new FormatException();
  string name="Browser_Seguro-Setup-"+version+".exe";
  var file=doc.GetProperty("files").EnumerateArray().Single(v=>v.GetProperty("file").GetString()==name);
  string url=file.GetProperty("url").GetString()!;var address=new Uri(url);var site=new Uri("https://updates.example/browser-admin/");
  string hash=file.GetProperty("sha256").GetString()!;long bytes=file.GetProperty("bytes").GetInt64();
  // Accepts only an HTTPS URL on the update site's host and port 443 with the exact installer path
  // and no user info, query or fragment, a size from 1 byte to 200 MiB, and a 64-character
  // lowercase hex hash.
  if(address.Scheme!=Uri.UriSchemeHttps||address.Host!=site.Host||address.Port!=443||address.UserInfo.Length>0||address.Query.Length>0||address.Fragment.Length>0||address.AbsolutePath!="/downloads/browser-seguro/"+name||bytes is<1 or>200L*1024*1024||!Regex.IsMatch(hash,"^[a-f0-9]{64}$"))throw new FormatException("Atualização recusada.");
  return new(version,url,hash,bytes);
 }
}
