/*
 * Two descriptions are equal when their FullName strings match exactly, so Distinct keeps one per
 * full name.
 */
using System.Collections.Generic;

namespace SolvoZa
{
	internal class AssemblyDescriptionEqualityComparer : IEqualityComparer<AssemblyDescription>
	{
		public bool Equals(AssemblyDescription x, AssemblyDescription y)
		{
			return x.FullName == y.FullName;
		}

		public int GetHashCode(AssemblyDescription obj)
		{
			return obj.FullName.GetHashCode();
		}
	}
}
