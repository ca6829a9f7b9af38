/*
 * Reports whether an object's runtime type or any of its base classes is built from a given open
 * generic class.
 */
using System;

namespace TalmeVio.Reflection
{
	public static class Type
	{
		public static bool IsInstanceOfGenericType(System.Type genericType, object instance)
		{
			var type = instance.GetType();
			while (type != null)
			{
				if (type.IsGenericType && type.GetGenericTypeDefinition() == genericType)
				{
					return true;
				}
				type = type.BaseType;
			}
			return false;
		}
	}
}
