/*
 * Builds the Roslyn metadata references once, when the type is initialised, and splits MDX text
 * into quoted and unquoted segments. References come from the runtime's trusted platform assembly
 * list or, when that is absent, from already loaded assemblies, plus the assembly defining
 * IMember<>. ExtractStrings walks the text once, honouring bracketed names and doubled escape
 * characters.
 */
using Destructurama.Attributed;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using TalmeVio.Extensions;
using ExecutionContext = System.Threading.ExecutionContext;

namespace TalmeVio.Data.MultidimensionalQuery.CalculationResolvers
{
	internal class MdxResolver
	{
		internal const string MdxArgsName           = "xl3Args";
		internal const string MdxFuncsIdentifier    = "_mdxFuncs";
		internal static       string[]  BannedWords = new[] { "System", "Microsoft" };

		private static MetadataReference[] BuildReferences()
		{
			// Paths are de-duplicated case-insensitively, so an assembly listed twice or with
			// different casing becomes one reference; empty paths, as reported by assemblies with
			// no file on disk, are skipped.
			HashSet<string>         locations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<MetadataReference> refs      = new List<MetadataReference>();
			void AddRef(string location)
			{
				if (String.IsNullOrEmpty(location))
					return;
				if (locations.Add(location))
				{
					refs.Add(MetadataReference.CreateFromFile(location));
				}
			}

			// On .NET Core this AppContext entry lists platform assembly paths joined by the OS
			// path separator; without it, the fallback uses loaded assemblies, skipping dynamic
			// ones, which have no file location.
			if (AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string assemblies
				&& !String.IsNullOrEmpty(assemblies))
			{
				foreach (var assembly in assemblies.Split(Path.PathSeparator))
					AddRef(assembly);
			}
			else
			{
				foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					if (assembly.IsDynamic)
						continue;
					AddRef(assembly.Location);
				}
			}

			// Added last so the types of IMember<>'s assembly are referenced even when that
			// assembly is not in the platform list; a duplicate path is dropped by AddRef.
			AddRef(typeof(IMember<>).Assembly.Location);

			return refs.ToArray();
		}
		internal static readonly MetadataReference[] CSReferences = BuildReferences();

		/// <summary>
		/// Returns '\0' past the end, so the one-character lookahead at the last position needs no
		/// bounds check.
		/// </summary>
		static char ss(int pos, ref strState state)
			=> pos < state.mdx.Length ? state.mdx[pos] : '\0';

		/// <summary>
		/// Return the quoted and unquoted (first) word in the mdx
		/// </summary>
		internal static IEnumerable<(bool, string)> ExtractStrings(string mdx)
		{
			strState state = new strState() { mdx = mdx };

			bool inQuotes = false;
			bool inBrackets = false;

			int i = 0;
			int start = 0;
			// Example: for [a"b].x "hi" y the quote inside brackets is ignored, the quote at index
			// 8 yields (false, "[a"b].x "), the closing quote at 11 yields (true, "\"hi\""), and
			// the tail yields (false, " y").
			for (i = 0; i < state.mdx.Length; i++)
			{
				char c = state.mdx[i];
				if (inQuotes)
				{
					if (c != '"')
						continue;
					if (ss(i + 1, ref state) == '"')
					{
						// Double quote, just ignore it
						i++;
						continue;
					}
					// Close the quote
					yield return (true, mdx.Substring(start, i - start + 1));
					start = i + 1;
					inQuotes = false;
				}
				else if (inBrackets)
				{
					if (c != ']')
						continue;
					// Inside brackets ]] is an escaped bracket and does not close the name; a
					// quote there is plain text.
					if (ss(i + 1, ref state) == ']')
					{
						// We only know to escape the brackets being ]
						i++;
						continue;
					}
					inBrackets = false;
				}
				else if (c == '"')
				{
					// Return the unquoted string, if there's enything in it
					if (i > start)
						yield return (false, mdx.Substring(start, i - start));

					// Open the quote
					start = i;
					inQuotes = true;
				}
				else if (c == '[')
				{
					inBrackets = true;
					continue;
				}
				else
					continue;
			}
			// Trailing text is returned with the current quote state, so an unterminated quote
			// comes back flagged true without a closing quote.
			if (start < state.mdx.Length)
			{
				yield return (inQuotes, mdx.Substring(start));
			}
		}

		struct strState
		{
			public string mdx;
		}
	}
}
