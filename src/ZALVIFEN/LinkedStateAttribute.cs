using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZALVIFEN
{
	// Ties a state of one machine to its counterpart in another (a controller state to its view state).
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public class LinkedStateAttribute : Attribute
	{
		public Type LinkedType { get; }

		public LinkedStateAttribute(Type linkedType)
		{
			LinkedType = linkedType;
		}

		/// <summary>
		/// Yields every non-null linked type, including those declared on base classes; a state
		/// with none yields nothing.
		/// </summary>
		public static IEnumerable<Type> GetLinkedTypes(Type stateType)
		{
			foreach (LinkedStateAttribute attribute in stateType.GetCustomAttributes<LinkedStateAttribute>(true))
			{
				if (attribute.LinkedType != null)
					yield return attribute.LinkedType;
			}
		}
	}
}
