/*
 * Holds a single static map from string keys to integers, which stays null until code assigns it.
 */
using System.Collections.Generic;

internal class LookupTable
{
	internal static Dictionary<string, int> Entries;
}
