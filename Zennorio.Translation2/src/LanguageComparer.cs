/*
 * Treats two cultures as equal when their Name strings match, so separate CultureInfo objects for
 * one culture match in lookups.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Zennorio.Translation2
{
	internal class LanguageComparer : IEqualityComparer<CultureInfo>
	{
		internal static readonly LanguageComparer Default = new LanguageComparer();

		public bool Equals(CultureInfo? x, CultureInfo? y)
		{
			if (x == y)
				return true;
			if (x == null)
				return false;
			// A null y gives a null name here, so a non-null x never equals null.
			return x.Name.Equals(y?.Name);
		}

		public int GetHashCode(CultureInfo obj)
		{
			return obj?.GetHashCode() ?? 0;
		}
	}
}
