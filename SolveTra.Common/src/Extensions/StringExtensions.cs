/*
 * Reinterprets text by encoding it with the default encoding and decoding those bytes as UTF-8;
 * null returns null.
 */
namespace SolveTra.Common.Extensions;
using System.Text;

public static class StringExtensions
{
	public static string? ToUTF8(this string? text)
	{
		if (text != null)
		{
			var utfBytes = Encoding.Default.GetBytes(text);
			return Encoding.UTF8.GetString(utfBytes);
		}
		return null;
	}
}
