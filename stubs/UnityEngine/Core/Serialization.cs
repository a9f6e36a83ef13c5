// Stand-in for the engine's serializer: which fields Unity serializes, and the deep copy that
// Instantiate makes of them (references to objects inside the copied hierarchy point at the copy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Serialization
	{
		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static readonly Assembly engineAssembly = typeof(Object).Assembly;

		// The serialized fields of a type, base classes first, down to (not including) the engine's base classes.
		internal static FieldInfo[] SerializedFields(Type type)
		{
			FieldInfo[] fields;
			lock (fieldCache)
				if (fieldCache.TryGetValue(type, out fields))
					return fields;
			var list = new List<FieldInfo>();
			var chain = new List<Type>();
			for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Transform); t = t.BaseType)
				chain.Insert(0, t);
			foreach (var t in chain)
			{
				bool engineType = t.Assembly == engineAssembly;
				foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsNotSerialized || !IsSerializableType(f.FieldType))
						continue;
					if (f.IsPublic || engineType || f.GetCustomAttribute<SerializeField>() != null)
						list.Add(f);
				}
			}
			fields = list.ToArray();
			lock (fieldCache)
				fieldCache[type] = fields;
			return fields;
		}

		internal static bool IsSerializableType(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t.IsAbstract || t == typeof(object))
				return false;
			// Nested arrays pass this check because the element check recurses, and lists of lists
			// pass the same way below. Unity's serializer skips nested containers of either kind.
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableType(t.GetGenericArguments()[0]);
			if (t.IsGenericType && !t.IsValueType && t.GetCustomAttribute<SerializableAttribute>() == null)
				return false;
			return t.IsDefined(typeof(SerializableAttribute), false);
		}

		internal static object NewInstance(Type t)
		{
			try
			{
				return Activator.CreateInstance(t, true);
			}
			catch (MissingMethodException)
			{
				return RuntimeHelpers.GetUninitializedObject(t);
			}
		}

		// Copies the serialized fields of src into dst, remapping references through map.
		internal static void CopyFields(object src, object dst, Dictionary<object, object> map)
		{
			foreach (var f in SerializedFields(src.GetType()))
				f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map));
		}

		// Unity's serializer never leaves a serialized field null when it loads an object: strings are
		// empty, arrays and lists empty, serializable classes (UnityEvents among them) constructed.
		internal static void FillDefaults(object target, int depth = 0)
		{
			if (depth > 7)
				return;
			foreach (var f in SerializedFields(target.GetType()))
			{
				var t = f.FieldType;
				var value = f.GetValue(target);
				if (value == null)
				{
					if (t == typeof(string))
						value = "";
					else if (t.IsArray)
						value = Array.CreateInstance(t.GetElementType(), 0);
					else if (!typeof(Object).IsAssignableFrom(t) && !t.IsValueType)
						value = NewInstance(t);
					f.SetValue(target, value);
				}
				if (value != null && !(value is Object) && !(value is string) && !t.IsValueType && !t.IsArray && !(value is IList))
					FillDefaults(value, depth + 1);
			}
		}

		internal static object CloneObject(object src, Dictionary<object, object> map)
		{
			var dst = NewInstance(src.GetType());
			map[src] = dst;
			CopyFields(src, dst, map);
			return dst;
		}

		internal static object CopyValue(object value, Type declared, Dictionary<object, object> map)
		{
			if (value == null)
				return null;
			var type = value.GetType();
			if (value is Object)
			{
				object mapped;
				return map.TryGetValue(value, out mapped) ? mapped : value;
			}
			if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || (type.IsValueType && type.Assembly == engineAssembly))
				return value;
			if (value is Array array)
			{
				var copy = Array.CreateInstance(type.GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++)
					copy.SetValue(CopyValue(array.GetValue(i), type.GetElementType(), map), i);
				return copy;
			}
			if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
			{
				var copy = (IList)Activator.CreateInstance(type);
				var elementType = type.GetGenericArguments()[0];
				foreach (var item in list)
					copy.Add(CopyValue(item, elementType, map));
				return copy;
			}
			if (!IsSerializableType(type))
				return type.IsValueType ? value : null;
			if (!type.IsValueType)
			{
				object mapped;
				// Returning the copy already made means two fields that shared one plain
				// serializable object still share a single copy. Unity's Instantiate serializes
				// such objects inline when SerializeReference is absent, so its clone gets
				// separate copies.
				if (map.TryGetValue(value, out mapped))
					return mapped;
				return CloneObject(value, map);
			}
			var boxed = RuntimeHelpers.GetUninitializedObject(type);
			// Every field of a struct is copied here, including private fields without
			// SerializeField. Unity copies only a struct's serialized fields.
			foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				f.SetValue(boxed, CopyValue(f.GetValue(value), f.FieldType, map));
			return boxed;
		}
	}
}
