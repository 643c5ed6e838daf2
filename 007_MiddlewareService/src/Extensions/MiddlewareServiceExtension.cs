/*
 * Builds a URL query string from name/value pairs, with each name and value percent-escaped by
 * Uri.EscapeDataString.
 */
using System.Collections.Generic;
using System.Text;
using System;

namespace Bririlix.Extensions
{
    public static class MiddlewareServiceExtension
    {
		public static string ToQueryString(this Dictionary<string, string> parameters)
		{
			var build = new StringBuilder();
			// The first pair gets a leading ? and later pairs get &, so {a:1, b:x y} gives
			// ?a=1&b=x%20y, and an empty dictionary gives an empty string.
			bool first = true;
			foreach (var kvp in parameters)
			{
				if(!first)
				{
					build.Append("&");
				}
				else
				{
					build.Append("?");
                }

                build.AppendFormat("{0}={1}", Uri.EscapeDataString(kvp.Key), Uri.EscapeDataString(kvp.Value));
                first = false;
            }
            return build.ToString();
		}
    }
}
