/*
 * Holds the records that carry Spotify control bindings, observations and action results, plus
 * helpers that check, compare and read short one-line text.
 */
namespace SynoTro.Ai.Gt.Core;
using System; using System.Linq; using System.Text; using System.Text.RegularExpressions;
public sealed record SpotifyBinding(SpotifyRole Role,string RuntimeId,string ParentRuntimeId,string AutomationId,string ControlType,string Name,string Pattern,SpotifyPath[]? Relative=null,int ProgressMultiplier=1);
public sealed record SpotifyObservation(bool Installed,string Version,bool Qualified,string Login,string State,string Title,string Artist,string Playlist,int? ProgressMs);
public sealed record SpotifyResultData(string Action,string Operation,SpotifyObservation Spotify,bool Confirmed,string Reason);
public sealed record SpotifyExecution(string Status,PcResult Result);
/// <summary>
/// Valid accepts 1 to 160 visible characters with no web, spotify: or file: link and no rooted or
/// drive path. Same trims, applies FormKC and ignores case, so "Ａ " equals "a". Read uses Name when
/// Value is blank and returns null for text over 160 characters or with control characters.
/// </summary>
public static class SpotifyText{public static bool Valid(string? value)=>value is not null and{Length:>0 and<=160}&&!string.IsNullOrWhiteSpace(value)&&!value.Any(c=>c<' '||c==127)&& !Regex.IsMatch(value,@"https?://|spotify:|file:|^[\\/]|^[a-zA-Z]:[\\/]",RegexOptions.IgnoreCase); public static bool Same(string? a,string? b)=>a is not null&&b is not null&&a.Normalize(NormalizationForm.FormKC).Trim().Equals(b.Normalize(NormalizationForm.FormKC).Trim(),StringComparison.OrdinalIgnoreCase); public static string? Read(SpotifyControl? c){var s=c is null?null:string.IsNullOrWhiteSpace(c.Value)?c.Name:c.Value; return s is not null&&s.Length is >0 and<=160&&!s.Any(ch=>ch<' '||ch==127)?s.Trim():null;}}
