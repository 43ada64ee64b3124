/*
 * Fetches a small JSON update manifest, validates its fields and checks a signature over them
 * before reporting an update. GetNewerUpdateAsync calls FetchLatestAsync and keeps the result only
 * when its version code is above a built-in one. FetchLatestAsync returns null on a 404 response.
 * It throws on any other HTTP failure, an oversized body, a malformed or disallowed field, or a
 * signature that fails to verify. All requests share one static HttpClient with a nine-second
 * timeout.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace App.Tunnel;
/// <summary>
/// The comparison is strict: a VersionCode of exactly 20261026, or anything lower, gives null,
/// while 20261027 is returned. Exceptions from the fetch pass through unchanged.
/// </summary>
internal static class UpdateService{private const string latestUrl="https://updates.example/updates/windows/latest.json";private const string publicKey="MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAETxGHQgaATere1BFfKQLU9gZzvqesNsAtZoo+0YDYhn/gfPdhvh/ooV+b4WeAlSL+e35ODRckNozzr/uc9HJs9w==";private static readonly HttpClient httpClient=new(){Timeout=TimeSpan.FromSeconds(9)};internal static async Task<UpdateInfo?>GetNewerUpdateAsync(CancellationToken ct=default){var result=await FetchLatestAsync(ct);return result is not null&&result.VersionCode>20261026?result:null;}
/// <summary>
/// The 12 × 1024 = 12288 limit is checked twice: against Content-Length when the server sends one,
/// and against the decoded text, which counts characters rather than bytes. A missing property or a
/// wrong JSON type throws from GetProperty or the Get calls. The signed payload joins each prefixed
/// field, with IsCritical written as 1 or 0, so the values must match the signed text exactly.
/// </summary>
internal sealed record UpdateInfo(int VersionCode,string Version,Uri DownloadUrl,string Sha256,bool IsCritical);internal static async Task<UpdateInfo?>FetchLatestAsync(CancellationToken ct=default){using var request=new HttpRequestMessage(HttpMethod.Get,Text2.LocalizedText.FV());request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true};using var response=await httpClient.SendAsync(request,ct);if(response.StatusCode==HttpStatusCode.NotFound)return null;response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>12*1024)throw new InvalidDataException(Text2.LocalizedText.Fv());await using var stream=await response.Content.ReadAsStreamAsync(ct);using var reader=new StreamReader(stream,Encoding.UTF8,true,-1,false);string text=await reader.ReadToEndAsync(ct);if(text.Length>12*1024)throw new InvalidDataException(Text2.LocalizedText.Fv());using var document=JsonDocument.Parse(text);var root=document.RootElement;int versionCode=root.GetProperty(Text2.LocalizedText.FW()).GetInt32();string version=root.GetProperty(Text2.LocalizedText.dn()).GetString()??Text2.LocalizedText.bU();string download=root.GetProperty(Text2.LocalizedText.Fw()).GetString()??Text2.LocalizedText.bU();string sha256=root.GetProperty(Text2.LocalizedText.FX()).GetString()??Text2.LocalizedText.bU();string signature=root.GetProperty(Text2.LocalizedText.Fx()).GetString()??Text2.LocalizedText.bU();bool critical=root.GetProperty(Text2.LocalizedText.CriticalKey()).GetBoolean();if(versionCode<1||!Regex.IsMatch(version,Text2.LocalizedText.FY())||!Regex.IsMatch(sha256,Text2.LocalizedText.bt())||!Uri.TryCreate(download,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps||uri.Host!=Text2.LocalizedText.Fy()||!uri.AbsolutePath.StartsWith(Text2.LocalizedText.FZ(),StringComparison.Ordinal)||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0)throw new InvalidDataException(Text2.LocalizedText.Fz());string payload=string.Join(Text2.LocalizedText.Dd(),Text2.LocalizedText.fA(),Text2.LocalizedText.fa()+versionCode,Text2.LocalizedText.fB()+version,Text2.LocalizedText.fb()+download,Text2.LocalizedText.fC()+sha256,Text2.LocalizedText.CriticalPrefix()+(critical?1:0));using ECDsa key=ECDsa.Create();key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Text2.LocalizedText.fc()),out _);if(!key.VerifyData(Encoding.UTF8.GetBytes(payload),Convert.FromBase64String(signature),HashAlgorithmName.SHA256,DSASignatureFormat.Rfc3279DerSequence))throw new CryptographicException(Text2.LocalizedText.fD());return new UpdateInfo(versionCode,version,uri,sha256,critical);} }
