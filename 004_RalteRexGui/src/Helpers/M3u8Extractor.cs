/*
 * Picks an .m3u8 playlist address out of an HTML page. It matches both the raw text and its ROT13
 * form, prefers a match that starts with "http", and otherwise takes the first match it found. The
 * chosen match is then unescaped as a JSON string.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalteRex.Gui.Helpers;

public static class M3u8Extractor
{
	/// <summary>
	/// The first branch lazily matches an absolute http(s) address up to the first ".m3u8". The
	/// second matches a relative path made of letters, digits, dots, underscores, slashes and
	/// hyphens.
	/// </summary>
	private static readonly Regex _m3u8Regex = new(
		@"(https?:\/\/[^\s""'<>]+?\.m3u8|[a-zA-Z0-9._/-]+\.m3u8)",
		RegexOptions.IgnoreCase | RegexOptions.Compiled);

	/// <summary>
	/// Rotates ASCII letters by 13 within their case and leaves every other character unchanged, so
	/// applying it twice gives back the input.
	/// </summary>
	private static string DecodeRot13(string input)
	{
		if (string.IsNullOrEmpty(input)) return string.Empty;

		var result = new System.Text.StringBuilder();
		foreach (var c in input)
		{
			if (c >= 'a' && c <= 'z')
			{
				result.Append((char)((c - 'a' + 13) % 26 + 'a'));
			}
			else if (c >= 'A' && c <= 'Z')
			{
				result.Append((char)((c - 'A' + 13) % 26 + 'A'));
			}
			else
			{
				result.Append(c);
			}
		}
		return result.ToString();
	}

	private static void FindAllUrlsInText(string content, System.Collections.Generic.HashSet<string> foundUrls)
	{
		if (string.IsNullOrEmpty(content)) return;

		var matches = _m3u8Regex.Matches(content);
		foreach (Match match in matches)
		{
			foundUrls.Add(match.Value);
		}
	}

	public static string? ExtractBestM3u8Url(string htmlContent)
	{
		if (string.IsNullOrEmpty(htmlContent)) return null;

		var foundUrls = new System.Collections.Generic.HashSet<string>();
		FindAllUrlsInText(htmlContent, foundUrls);

		// Matches from both passes go into the same set, so a URL found in both forms is kept
		// once.
		var decodedContent = DecodeRot13(htmlContent);
		FindAllUrlsInText(decodedContent, foundUrls);

		var urlList = foundUrls.ToList();

		// Prefer URLs starting with http first (complete URLs with playlists)
		var bestUrl = urlList.FirstOrDefault(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase));

		if (bestUrl != null)
		{
			return FixUrl(bestUrl);
		}

		// Fallback to the first URL found if no complete http URL found
		var longest = urlList.FirstOrDefault();
		if (longest == null) return null;

		return FixUrl(longest);
	}

	private static string FixUrl(string m3u8) => JsonSerializer.Deserialize<string>("\"" + m3u8 + "\"");
}
