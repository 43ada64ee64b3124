using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace App.Tunnel;
/// <summary>
/// Failure always pairs IsValid false with the given error text.
/// </summary>
internal sealed record ActivationResult(bool IsValid,string Error){public static ActivationResult Failure(string error)=>new(false,error);}
/// <summary>
/// A stored ID is reused only if it has the expected prefix and is 71 characters long, which is the
/// prefix plus 64 hex digits of SHA-256. Anything else is replaced by a new random ID, and the file
/// is overwritten. Signing uses a persisted, non-exportable P-256 key created on first use and
/// gives DER signatures.
/// </summary>
internal static class DeviceIdentity{private static readonly string appDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),Text2.LocalizedText.l());private static readonly string deviceIdPath=Path.Combine(appDirectory,Text2.LocalizedText.Da());private const string keyName="Dornefen.Windows.DeviceAuth.P256.v1";public static string DeviceId{get{Directory.CreateDirectory(appDirectory);if(File.Exists(deviceIdPath)){string stored=File.ReadAllText(deviceIdPath,Encoding.UTF8).Trim();if(stored.StartsWith(Text2.LocalizedText.cZ(),StringComparison.Ordinal)&&stored.Length==71)return stored;}byte[] seed=Encoding.UTF8.GetBytes(Text2.LocalizedText.cz()+Guid.NewGuid());string value=Text2.LocalizedText.cZ()+Convert.ToHexString(SHA256.HashData(seed)).ToLowerInvariant();File.WriteAllText(deviceIdPath,value,Encoding.UTF8);return value;}}public static(string PublicKey,string Signature)SignData2(string data){using CngKey cngKey=CngKey.Exists(Text2.LocalizedText.DA(),CngProvider.MicrosoftSoftwareKeyStorageProvider)?CngKey.Open(Text2.LocalizedText.DA(),CngProvider.MicrosoftSoftwareKeyStorageProvider):CngKey.Create(CngAlgorithm.ECDsaP256,Text2.LocalizedText.DA(),new CngKeyCreationParameters{Provider=CngProvider.MicrosoftSoftwareKeyStorageProvider,KeyUsage=CngKeyUsages.Signing,ExportPolicy=CngExportPolicies.None});using var ecdsa=new ECDsaCng(cngKey);string publicKey=Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());byte[] signature=ecdsa.SignData(Encoding.UTF8.GetBytes(data),HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence);return(publicKey,Convert.ToBase64String(signature));}}
