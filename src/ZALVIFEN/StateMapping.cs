/*
 * Built lazily on the first lookup by scanning the assembly that holds BehaviourState for
 * concrete, non-generic-definition subclasses. These are sorted by ordinal full name and numbered
 * from 1. Both lookups share the two dictionaries: a null or unknown type gives 0, and an unknown
 * id gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
	// Byte ids for the component states (those on prefabs), the same on every peer: 0 is no state,
	// then 1.. in the order of the full type names.
	public static class StateMapping
	{
		private static Dictionary<Type, byte> _idsByType;
		private static Dictionary<byte, Type> _typesById;

		public static byte GetStateId(Type stateType)
		{
			EnsureBuilt();
			return stateType != null && _idsByType.TryGetValue(stateType, out byte id) ? id : (byte)0;
		}

		public static Type GetStateType(byte stateId)
		{
			EnsureBuilt();
			return _typesById.TryGetValue(stateId, out Type type) ? type : null;
		}

		private static void EnsureBuilt()
		{
			if (_idsByType != null)
				return;

			_idsByType = new Dictionary<Type, byte>();
			_typesById = new Dictionary<byte, Type>();

			// Ordinal comparison makes the order independent of culture, so peers running the same
			// build assign the same ids. Adding or renaming a state shifts the ids of every state
			// sorted after it.
			List<Type> stateTypes = typeof(BehaviourState).Assembly.GetTypes()
				.Where(t => typeof(BehaviourState).IsAssignableFrom(t) && !t.IsAbstract && !t.IsGenericTypeDefinition)
				.OrderBy(t => t.FullName, StringComparer.Ordinal)
				.ToList();

			// Example: with 300 states, only the first 255 get ids 1 to 255, because the loop
			// stops at i = 255. The other 45 map to 0.
			if (stateTypes.Count > byte.MaxValue)
				Debug.LogError($"[StateMapping] {stateTypes.Count} states do not fit in byte ids");

			for (int i = 0; i < stateTypes.Count && i < byte.MaxValue; i++)
			{
				byte id = (byte)(i + 1);
				_idsByType[stateTypes[i]] = id;
				_typesById[id] = stateTypes[i];
			}
		}
	}
}
