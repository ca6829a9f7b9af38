/*
 * Turns command-line arguments into a list of files to process, cube and relational connection
 * rewrite pairs, and an output-connections flag. ParseArguments walks the arguments once, trying
 * each recognised prefix in a fixed order through small TryParse helpers that all rest on a
 * case-insensitive prefix match. A /from or /rfrom is held until the next /to or /rto turns it
 * into a pair. The first failing argument, including a help request, stops parsing, returns false
 * and leaves the reason or usage text in ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalmeVio.BulkConnectionEditor
{
	internal static class CommandLineParser
	{
		/// <summary>
		/// Collects everything parsed; on a false return it still holds whatever was added before
		/// the failing argument.
		/// </summary>
		public class ParseResult
		{
			public List<string> Files { get; } = new();
			public List<FromToPair<CubeConnectionDetails>> CubePairs { get; } = new();
			public List<FromToPair<RelationalConnectionDetails>> RelationalPairs { get; } = new();
			public bool OutputConnections { get; set; }
			public string? ErrorMessage { get; set; }
		}

		public static bool ParseArguments(string[] args, out ParseResult result)
		{
			result = new();
			// The pair flags say whether the previous argument was a /from or /rfrom whose details
			// are waiting for a matching /to or /rto.
			var cubePair = false;
			var cubeDetails = default(CubeConnectionDetails);
			var relationalPair = false;
			var relationalDetails = default(RelationalConnectionDetails);
			foreach (var argument in args)
			{
				if (TryParseFromCube(argument, out var newCubeDetails))
				{
					// A second /from before any /to replaces the waiting details, and a /from
					// never followed by a /to is dropped without an error.
					cubeDetails = newCubeDetails;
					cubePair = true;
					continue;
				}
				else if (TryParseToCube(argument, out var newDestinationCubeDetails))
				{
					if (!cubePair)
					{
						result.ErrorMessage = "Cube arguments must be used in /from - /to pairs.";
						return false;
					}
					result.CubePairs.Add(new() { From = cubeDetails, To = newDestinationCubeDetails });
				}
				else if (TryParseFromRelational(argument, out var newRelationalDetails))
				{
					relationalDetails = newRelationalDetails;
					relationalPair = true;
					continue;
				}
				else if (TryParseToRelational(argument, out var newDestinationRelationalDetails))
				{
					if (!relationalPair)
					{
						result.ErrorMessage = "Relational arguments must be used in /rfrom - /rto pairs.";
						return false;
					}
					result.RelationalPairs.Add(new() { From = relationalDetails, To = newDestinationRelationalDetails });
				}
				else if (TryParseFilename(argument, out var file))
				{
					if (!File.Exists(file))
					{
						result.ErrorMessage = $"File does not exist: {file}.";
						return false;
					}
					result.Files.Add(file);
				}
				else if (TryParseOutputConnections(argument))
				{
					result.OutputConnections = true;
				}
				else if (TryParseHelp(argument))
				{
					result.ErrorMessage = "  /file:path  A file to process. This argument can be specified multiple times." + Environment.NewLine +
										  "  /from:sourceserver|sourcedb|sourcecube  A cube connection to convert. Empty fields are wildcards." + Environment.NewLine +
										  "  /to:destserver|destdb|destcube  New details for the preceding cube connection. Empty fields are unchanged." + Environment.NewLine +
										  "  /rfrom:sourceconnectionstring  A relational connection to convert." + Environment.NewLine +
										  "  /rto:destconnectionstring  New details for the preceding relational connection." + Environment.NewLine +
										  "  /outputconnections  Returns the connections used in the specified files.";
					return false;
				}
				else
				{
					result.ErrorMessage = $"Bad argument: {argument}.";
					return false;
				}
				// Only /from and /rfrom skip this reset through continue, so a /to must come right
				// after its /from, with at most /from or /rfrom arguments between; for example
				// /from:a|b|c /outputconnections /to:d|e|f fails because /outputconnections clears
				// the flag.
				cubePair = relationalPair = false;
			}

			return true;
		}

		private static bool TryParseFromCube(string argument, out CubeConnectionDetails? details)
		{
			details = null;
			return TryParseArgument(argument, "/from:", out var cube) && TryParseCubeDetails(cube, out details);
		}

		private static bool TryParseToCube(string argument, out CubeConnectionDetails? details)
		{
			details = null;
			return TryParseArgument(argument, "/to:", out var cube) && TryParseCubeDetails(cube, out details);
		}

		private static bool TryParseCubeDetails(string argument, out CubeConnectionDetails? details)
		{
			// Empty fields are kept, so /to:||newcube gives Server and Database as empty strings
			// and Cube as newcube; anything other than exactly three parts, such as a|b, is
			// rejected and the argument ends up reported as bad.
			var parts = argument.Split("|", StringSplitOptions.None);
			if (parts.Length == 3)
			{
				details = new() { Server = parts[0], Database = parts[1], Cube = parts[2] };
				return true;
			}

			details = null;
			return false;
		}

		private static bool TryParseFromRelational(string argument, out RelationalConnectionDetails? details)
		{
			details = null;
			return TryParseArgument(argument, "/rfrom:", out var relational) && TryParseRelationalDetails(relational, out details);
		}

		private static bool TryParseToRelational(string argument, out RelationalConnectionDetails? details)
		{
			details = null;
			return TryParseArgument(argument, "/rto:", out var relational) && TryParseRelationalDetails(relational, out details);
		}

		private static bool TryParseRelationalDetails(string argument, out RelationalConnectionDetails? details)
		{
			// Any text after the prefix is accepted unchanged, including an empty string.
			details = new() { ConnectionString = argument };
			return true;
		}

		private static bool TryParseFilename(string argument, out string? from)
		{
			return TryParseArgument(argument, "/file:", out from);
		}

		private static bool TryParseOutputConnections(string argument)
		{
			return TryParseArgument(argument, "/outputconnections", out var _);
		}

		private static bool TryParseHelp(string argument)
		{
			return TryParseArgument(argument, "/?", out var _) || TryParseArgument(argument, "/help", out var _);
		}

		private static bool TryParseArgument(string argument, string startsWith, out string? result)
		{
			// Both sides are lowercased only for the comparison; the returned value is cut from
			// the original argument, so its case is kept, and the prefix length is the cut point,
			// e.g. /FILE:C:\Data.xml yields C:\Data.xml.
			if (argument.ToLower().StartsWith(startsWith.ToLower()))
			{
				result = argument.Substring(startsWith.Length);
				return true;
			}

			result = null;
			return false;
		}
	}
}
