/*
 * Verifies a managed policy record against an RS256-signed payload and a trust document embedded
 * as an assembly resource. Verify reads that document and passes it to VerifyWithTrust.
 * VerifyWithTrust checks the algorithm, key ID and size, verifies the signature over the decoded
 * bytes, then requires the signed fields to equal the record's account, origin, device, token
 * hash, revision, state and policy. Any mismatch throws CryptographicException, and only full
 * success sets Verified.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrowserSeguro;

public sealed class SignedPolicy
{
 public string Algorithm { get; set; } = "";
 public string KeyId { get; set; } = "";
 public string Payload { get; set; } = "";
 public string Signature { get; set; } = "";
}

internal static class PolicySignature
{
 static readonly JsonSerializerOptions Options=new() { PropertyNameCaseInsensitive=true };
 /// <summary>
 /// The resource is parsed again on every access. Clone lets the element outlive the disposed
 /// document.
 /// </summary>
 static JsonElement Trust
 {
  get
  {
   using var s=typeof(PolicySignature).Assembly.GetManifestResourceStream("Browser_Seguro.policy-public-key.json")!;
   using var d=JsonDocument.Parse(s);
   return d.RootElement.Clone();
  }
 }
 internal static string KeyId=>Trust.GetProperty("keyId").GetString()!;
 internal static void Verify(ManagedPolicy record) => VerifyWithTrust(record, Trust);
 internal static void VerifyWithTrust(ManagedPolicy record,JsonElement trust)
 {
  var sign=record.SignedPolicy??throw new CryptographicException("Política sem assinatura. Conecte para verificar o vínculo existente.");
  // The size cap applies to the base64 text, before decoding.
  if(sign.Algorithm!="RS256"||sign.KeyId!=trust.GetProperty("keyId").GetString()||sign.Payload.Length>1500000)throw new CryptographicException("Assinatura de política recusada.");
  var raw=Convert.FromBase64String(sign.Payload);
  using var rsa=RSA.Create();rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(trust.GetProperty("publicKeySpki").GetString()!),out _);
  // The signature covers the exact decoded bytes, so it is checked before any JSON is parsed.
  if(!rsa.VerifyData(raw,Convert.FromBase64String(sign.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("A assinatura da política é inválida.");
  using var document=JsonDocument.Parse(raw);var root=document.RootElement;
  // Validate normalizes the signed policy before it is compared with record.Policy.
  var policy=JsonSerializer.Deserialize<Policy>(root.GetProperty("policy"),Options)!;policy.Validate();
  // The token is compared as its lowercase hex SHA-256, not as plain text.
  var hash=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(record.Token))).ToLowerInvariant();
  var signedOrigin=root.GetProperty("serverOrigin").GetString();
  var transportOrigin=new Uri(record.ServerUrl).GetLeftPart(UriPartial.Authority);
  // transportOrigins can map the origin actually contacted to the origin that must appear in the
  // payload. Without an entry, the two must be equal.
  var mappedOrigin=trust.TryGetProperty("transportOrigins",out var map)&&map.TryGetProperty(transportOrigin,out var expected)
   ? expected.GetString()
   : transportOrigin;
  // The signed origin must be the trusted current origin or one listed in previousOrigins.
  var knownOrigin=signedOrigin==trust.GetProperty("serverOrigin").GetString()||
    (trust.TryGetProperty("previousOrigins",out var old)&&old.EnumerateArray().Any(v=>v.GetString()==signedOrigin));
  // A missing accountEmail counts as "". The policies must serialize identically, which includes
  // array order and Validate's normalization.
  if((root.TryGetProperty("accountEmail",out var accountProperty)?accountProperty.GetString():"")!=record.AccountEmail||!knownOrigin||mappedOrigin!=signedOrigin||
    root.GetProperty("schema").GetInt32()!=1||
    root.GetProperty("deviceId").GetString()!=record.DeviceId||root.GetProperty("tokenHash").GetString()!=hash||
    root.GetProperty("revision").GetInt32()!=record.Revision||
    root.GetProperty("pending").GetBoolean()!=record.Pending||
    root.GetProperty("revoked").GetBoolean()!=record.Revoked||
    JsonSerializer.Serialize(policy)!=JsonSerializer.Serialize(record.Policy))throw new CryptographicException("Política não corresponde ao dispositivo, versão ou conteúdo assinado.");
  record.Verified=true;
 }
}
