/*
 * Attribute for modules, allowed once per module and not inherited; its constructor stores the
 * flag in IncludesInternals.
 */
using System;

// ReSharper disable once CheckNamespace
namespace System.Runtime.CompilerServices
{
	[AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
	internal sealed partial class NullablePublicOnlyAttribute: Attribute
	{
		public NullablePublicOnlyAttribute( bool value )
		{
			IncludesInternals = value;
		}
	}
}
