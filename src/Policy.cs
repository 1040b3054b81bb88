/*
 * Holds one browser policy: domain allow and block lists, keyword lists, built-in ad and tracker
 * suffix lists, lock intervals and feature switches. Allows decides whether a URL may load by
 * checking scheme, port and host form, then keywords, blocked rules, the ad and tracker lists, and
 * in corporate mode the allow list. AllowsResource adds the YouTube and Twitch ad checks. Host and
 * Parse normalize domains that an admin typed in. Validate throws FormatException on bad limits
 * and rewrites Allowed, Blocked and AllowedExtensionIds into normalized, deduplicated form.
 * Personal derives a permissive policy that carries only the personal lists.
 */
namespace BrowserSeguro;

public sealed class Policy
{
 /// <summary>
 /// Entries are compared with Matches, so each one also covers every subdomain, e.g.
 /// "x.doubleclick.net". The list is used only while BlockAds is true.
 /// </summary>
 public static readonly string[] Ads=["ads.twitch.tv","adserver.twitch.tv","doubleclick.net","googlesyndication.com","googleadservices.com","adnxs.com","adsrvr.org","amazon-adsystem.com","criteo.com","taboola.com","outbrain.com"];
 /// <summary>
 /// Compared with Matches like Ads, and used only while BlockTrackers is true.
 /// </summary>
 public static readonly string[] Trackers=["google-analytics.com","analytics.google.com","hotjar.com","hotjar.io","clarity.ms","segment.io","segment.com","mixpanel.com","amplitude.com","scorecardresearch.com"];
 /// <summary>
 /// When true, Allows admits only hosts that match Allowed. When false, Allowed is ignored.
 /// </summary>
 public bool Corporate { get; set; }
 public string[] Allowed { get; set; } = [];
 public string[] Blocked { get; set; } = [];
 public string[] BlockedKeywords { get; set; } = [];
 public string[] ContentKeywords { get; set; } = [];
 public bool BlockAds { get; set; } = true;
 public bool BlockTrackers { get; set; } = true;
 public bool BlockDownloads { get; set; } = true;
 public bool BlockExtensions { get; set; } = true;
 public int SessionLockMinutes { get; set; } = 15;
 public int VaultLockMinutes { get; set; } = 15;
 public string MinimumBrowserVersion { get; set; } = "0.0.0";
 public string[] PersonalAllowed { get; set; } = [];
 public string[] PersonalBlocked { get; set; } = [];
 public bool RequireVaultReauth { get; set; } = true;
 public string[] DlpClipboardDomains { get; set; } = [];
 public string[] DlpUploadDomains { get; set; } = [];
 public string[] DlpPrintDomains { get; set; } = [];
 public string[] SensitiveDomains { get; set; } = [];
 public string[] AllowedExtensionIds { get; set; } = [];
 public bool AllowHistory { get; set; }
 public bool AllowPasswordSaving { get; set; }
 public bool AllowAutofill { get; set; }
 public bool AllowIncognito { get; set; }
 public bool AllowPrinting { get; set; }
 public bool AllowCrossProfileTransfer { get; set; }
 /// <summary>
 /// Starts from the property defaults, so BlockAds, BlockTrackers, BlockExtensions and
 /// RequireVaultReauth stay true, Corporate stays false, and incognito stays off.
 /// </summary>
 internal static Policy LocalPersonal()=>new()
 {
  AllowHistory=true,
  AllowPasswordSaving=true,
  AllowAutofill=true,
  BlockDownloads=false,
  AllowPrinting=true,
  AllowCrossProfileTransfer=true
 };
 public bool AllowPersonalProfile { get; set; }
 /// <summary>
 /// Keywords, DLP lists and switches from this policy are not carried over. Because Corporate is
 /// false in the result, PersonalAllowed has no effect in Allows, and only PersonalBlocked filters.
 /// </summary>
 internal Policy Personal(){var p=LocalPersonal();p.Allowed=PersonalAllowed;p.Blocked=PersonalBlocked;return p;}
 public bool AuditEnabled { get; set; }
 /// <summary>
 /// A null or relative url yields false. The punycode IdnHost is what gets compared against the
 /// rules.
 /// </summary>
 public bool InDomains(string? url,string[] domains)=>Uri.TryCreate(url,UriKind.Absolute,out var u)&&domains.Any(d=>Matches(u.IdnHost,d));
 /// <summary>
 /// Only POST, PUT and PATCH count, in any letter case. The write is blocked when either the target
 /// url or the page that sends it is in DlpUploadDomains.
 /// </summary>
 public bool BlocksWrite(string url,string? page,string method)=>
  (method.ToUpperInvariant() is "POST" or "PUT" or "PATCH")&&(InDomains(url,DlpUploadDomains)||InDomains(page,DlpUploadDomains));
 public static string Host(string input)
 {
  var host=input.Trim().TrimEnd('.').ToLowerInvariant();
  if(host.Length==0||host.Contains('/')||host.Contains(':')||host.Contains('@')||host.Contains('*'))throw new FormatException("Informe domínios sem https, porta, caminho ou curingas.");
  host=new System.Globalization.IdnMapping().GetAscii(host);
  if(System.Net.IPAddress.TryParse(host,out _)||host.Length>253||!host.Contains('.')||host.Split('.').Any(p=>!System.Text.RegularExpressions.Regex.IsMatch(p,"^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$")))throw new FormatException("Domínio inválido: "+input);
  return host;
 }
 /// <summary>
 /// Splits on CR, LF, comma and semicolon. A whitespace-only piece, or any one invalid piece,
 /// throws for the whole input. Duplicates are removed only after normalization.
 /// </summary>
 public static string[] Parse(string input)=>input.Split(['\r','\n',',',';'],StringSplitOptions.RemoveEmptyEntries).Select(Host).Distinct().ToArray();
 /// <summary>
 /// A leading "*." is dropped, so "*.a.com" and "a.com" behave the same: both match "a.com" and
 /// "x.a.com" but not "ba.com", because the suffix needs a preceding dot.
 /// </summary>
 public static bool Matches(string host,string rule)
  => host.Equals(rule.StartsWith("*.")?rule[2..]:rule,StringComparison.OrdinalIgnoreCase)||
     host.EndsWith("."+(rule.StartsWith("*.")?rule[2..]:rule),StringComparison.OrdinalIgnoreCase);
 /// <summary>
 /// Each check denies by returning false, and the first failing check wins.
 /// </summary>
 public bool Allows(string url)
 {
  if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length!=0||u.Port!=443)return false;
  // Hosts that Host rejects, such as IP literals or "localhost", become denials instead of
  // exceptions.
  string host;try{host=Host(u.IdnHost);}catch{return false;}
  // Keywords are tested against the full url, not only the host.
  if(WebFilter.Matches(url,BlockedKeywords))return false;
  if(Blocked.Any(r=>Matches(host,r)))return false;
  if(BlockAds&&Ads.Any(r=>Matches(host,r)))return false;
  if(BlockTrackers&&Trackers.Any(r=>Matches(host,r)))return false;
  // Corporate mode with an empty Allowed list denies everything.
  return !Corporate||Allowed.Any(r=>Matches(host,r));
 }
 /// <summary>
 /// The &amp;&amp; stops early, so new(url) runs only after Allows has confirmed that url parses as
 /// an absolute URI.
 /// </summary>
 public bool AllowsResource(string url)=>Allows(url)&&(!BlockAds||(!YouTubeAds.IsAdRequest(new(url))&&!TwitchAds.IsAdRequest(new(url))));
 /// <summary>
 /// Checks run before the rewrites of Allowed and Blocked, but AllowedExtensionIds is deduplicated
 /// before the Allowed and Blocked checks can still throw.
 /// </summary>
 public void Validate()
 {foreach(var words in new[]{BlockedKeywords,ContentKeywords})if(words==null||words.Length>100||words.Any(w=>string.IsNullOrWhiteSpace(w)||w.Length>80))throw new FormatException("Palavras-chave inválidas.");
  // Example of a valid version: "12.3.4567", meaning three dot-separated groups of 1 to 4 digits.
  if(SessionLockMinutes is<1 or>240||VaultLockMinutes is<1 or>240||!System.Text.RegularExpressions.Regex.IsMatch(MinimumBrowserVersion,@"^\d{1,4}\.\d{1,4}\.\d{1,4}$"))throw new FormatException("Intervalo ou versão mínima inválidos.");
  if(!RequireVaultReauth)throw new FormatException("A reautenticação do cofre é obrigatória.");
  // These lists must already be normalized. "A.com" passes through Host but is rejected because
  // Host returns "a.com", which differs.
  const int maximum=200;foreach(var d in new[]{PersonalAllowed,PersonalBlocked,DlpClipboardDomains,DlpUploadDomains,DlpPrintDomains,SensitiveDomains})if(d==null||d.Length>maximum||d.Any(x=>Host(x)!=x))throw new FormatException("Domínios DLP inválidos.");
  // IDs are 32 letters from a to p. Turning off BlockExtensions requires at least one approved ID.
  if(AllowedExtensionIds==null||AllowedExtensionIds.Length>100||AllowedExtensionIds.Any(id=>!System.Text.RegularExpressions.Regex.IsMatch(id,"^[a-p]{32}$"))||(!BlockExtensions&&AllowedExtensionIds.Length==0))throw new FormatException("Informe IDs válidos de extensões aprovadas ou bloqueie todas.");
  AllowedExtensionIds=AllowedExtensionIds.Distinct().ToArray();
  if(Allowed==null||Blocked==null||Allowed.Length>maximum||Blocked.Length>maximum)throw new FormatException("Política inválida.");
  // A "*." entry in Allowed throws here through Host, while Blocked entries go through
  // WebFilter.Rule instead.
  Allowed=Allowed.Select(Host).Distinct().ToArray();Blocked=Blocked.Select(WebFilter.Rule).Distinct().ToArray();
 }
}
