/*
 * Holds a named set of typed settings, kept sorted by key, and moves them between objects, storage
 * and other configurations. GetFrom reads marked public members of an object into the set through
 * Update. ApplyTo writes stored values back into those members, converting types as needed. Each
 * entry's IsSerialized flag decides whether Serializer writes it and whether Comparer counts it,
 * so equality and hashing look only at the name and the serialized entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ModestTree.Util;

namespace ModestTree.Pipeline
{
	[DebuggerTypeProxy(typeof(PipelineConfiguration.DebuggerView))]
	[DebuggerDisplay("PipelineConfiguration '{Name}'")]
	public class PipelineConfiguration : IEnumerable<PipelineConfiguration.ConfigProperty>
	{
		/// <summary>
		/// Debugger view that lists each entry as its key and raw value; RootHidden shows the pairs
		/// directly rather than under a Keys node.
		/// </summary>
		internal class DebuggerView
		{
			private readonly PipelineConfiguration _config;
			public DebuggerView(PipelineConfiguration item)
			{
				_config = item;
			}
			[DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
			public KeyValuePair<string, object>[] Keys
			{
				get
				{
					return _config._properties.Select((KeyValuePair<string, ConfigProperty> cur) => new KeyValuePair<string, object>(cur.Key, cur.Value.Value)).ToArray();
				}
			}
		}
		public static readonly PipelineConfiguration[] EmptyArray = new PipelineConfiguration[0];
		/// <summary>
		/// This is a struct, so changing a copy read from _properties leaves the stored entry as it
		/// was; SetDirect writes its copy back for this reason.
		/// </summary>
		public struct ConfigProperty
		{
			public string Key;
			public Type ValueType;
			public object Value;
			public bool IsSerialized;
		}

		private string _name;
		/// <summary>
		/// Sorted by key, which lets Comparer match entries by position and makes Serializer write
		/// them in key order.
		/// </summary>
		private readonly SortedList<string, ConfigProperty> _properties = new SortedList<string, ConfigProperty>();
		public PipelineConfiguration()
		{
		}
		public PipelineConfiguration(string name)
		{
			_name = name;
		}
		public IEnumerable<string> Keys { get { return _properties.Keys; } }
		public string Name { get { return _name; } set { _name = value; } }
		/// <summary>
		/// A Nullable&lt;T&gt; or reference type accepts null or an instance of the underlying type
		/// or the type itself, while a plain value type needs a boxed instance, so null fails; e.g.
		/// int? with a boxed 5 passes, int with null fails.
		/// </summary>
		private static bool ValidateValue(Type type, object value)
		{
			var innerType = Nullable.GetUnderlyingType(type);
			if (innerType != null)
			{
				return (value == null || innerType.IsInstanceOfType(value));
			}
			else if (!type.IsValueType)
			{
				return (value == null || type.IsInstanceOfType(value));
			}
			else
			{
				return (type.IsInstanceOfType(value));
			}
		}
		public void Add<T>(string key, T value, bool isSerialized = true)
		{
			Add(key, typeof(T), value, isSerialized);
		}
		/// <summary>
		/// Unlike Update, this rejects a key already present with ArgumentException, and it asserts
		/// that the value fits the type before storing it.
		/// </summary>
		public void Add(string key, Type type, object value, bool isSerialized = true)
		{
			if (_properties.ContainsKey(key))
			{
				throw new ArgumentException("An element with the same key already exists");
			}
			Assert.That(ValidateValue(type, value), "value/type mismatch");
			_properties.Add(key, new ConfigProperty()
			{
				Key = key,
				ValueType = type,
				Value = value,
				IsSerialized = isSerialized
			});
		}
		public void Update<T>(string key, T value, bool isSerialized = true)
		{
			Update(key, typeof(T), value, isSerialized);
		}
		public void Update(string key, Type type, object value, bool isSerialized = true)
		{
			Assert.That(ValidateValue(type, value), "value/type mismatch");
			_properties[key] = new ConfigProperty()
			{
				Key = key,
				ValueType = type,
				Value = value,
				IsSerialized = isSerialized
			};
		}
		/// <summary>
		/// Changes only the value, keeping the type and flag and skipping the type check; the key
		/// must already exist, since the SortedList indexer throws for a missing key.
		/// </summary>
		public void SetDirect(string key, object value)
		{
			var p = _properties[key];
			p.Value = value;
			_properties[key] = p;
		}
		/// <summary>
		/// Any exception in the lookup, such as one from a null key, is swallowed and reported as
		/// not found, with both outputs null.
		/// </summary>
		public bool TryGet(string key, out Type type, out object value)
		{
			try
			{
				if (_properties.TryGetValue(key, out var p))
				{
					type = p.ValueType;
					value = p.Value;
					return true;
				}
			}
			catch
			{
			}
			type = null;
			value = null;
			return false;
		}
		public bool TryGet(string key, out object value)
		{
			try
			{
				if (_properties.TryGetValue(key, out var p))
				{
					value = p.Value;
					return true;
				}
			}
			catch
			{
			}
			value = null;
			return false;
		}
		/// <summary>
		/// The cast unboxes, so it needs the exact stored type: a stored int read as long, or a
		/// null read as int, throws inside the try and comes back as false with default.
		/// </summary>
		public bool TryGet<T>(string key, out T value)
		{
			try
			{
				if (_properties.TryGetValue(key, out var p))
				{
					value = (T)p.Value;
					return true;
				}
			}
			catch
			{
			}
			value = default;
			return false;
		}
		public ConfigProperty this[string key]
		{
			get { return _properties[key]; }
			set { _properties[key] = value; }
		}
		public IEnumerator<ConfigProperty> GetEnumerator()
		{
			return _properties.Values.GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _properties.Values.GetEnumerator();
		}
		/// <summary>
		/// Every public field and property carrying PipelineConfigurable goes through Update, so an
		/// existing key is overwritten and the attribute's IsSerialized becomes the entry's flag.
		/// </summary>
		public void GetFrom(object target)
		{
			var type = target.GetType();
			foreach (var field in type.GetFields())
			{
				var attribute = field.GetCustomAttribute<PipelineConfigurableAttribute>();
				if (attribute != null)
				{
					Update(field.Name, field.FieldType, field.GetValue(target), attribute.IsSerialized);
				}
			}
			foreach (var field in type.GetProperties())
			{
				var attribute = field.GetCustomAttribute<PipelineConfigurableAttribute>();
				if (field.GetCustomAttribute<PipelineConfigurableAttribute>() != null)
				{
					Update(field.Name, field.PropertyType, field.GetValue(target), attribute.IsSerialized);
				}
			}
		}
		/// <summary>
		/// Only marked public members whose name has an entry are set; all other members keep their
		/// current values.
		/// </summary>
		public void ApplyTo(object target)
		{
			var type = target.GetType();
			object value;
			foreach (var field in type.GetFields())
			{
				if (field.GetCustomAttribute<PipelineConfigurableAttribute>() != null)
				{
					if (TryGet(field.Name, out value))
					{
						var stringValue = value as string;
						// A string bound for a List<T> member is split on commas and each part
						// converted to T; e.g. "1,2,3" for a List<int> gives 1, 2 and 3.
						if (stringValue != null && field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
						{
							//type is list and value is a string
							var newList = (IList)Activator.CreateInstance(field.FieldType);
							var elementType = field.FieldType.GetTypeInfo().GenericTypeArguments[0];
							foreach (var val in stringValue.Split(','))
							{
								newList.Add(ChangeType(val, elementType));
							}
							field.SetValue(target, newList);
						}
						else
						{
							// Null is assigned as it is; any other value goes through ChangeType
							// so that it matches the member type.
							var innerValue = (value == null) ? value : ChangeType(value, field.FieldType);
							field.SetValue(target, innerValue);
						}
					}
				}
			}
			foreach (var field in type.GetProperties())
			{
				var attrib = field.GetCustomAttribute<PipelineConfigurableAttribute>();
				if (attrib != null)
				{
					if (TryGet(field.Name, out value))
					{
						var stringValue = value as string;
						if (stringValue != null && field.PropertyType.IsGenericType && field.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
						{
							//type is list and value is a string
							var newList = (IList)Activator.CreateInstance(field.PropertyType);
							var elementType = field.PropertyType.GetTypeInfo().GenericTypeArguments[0];
							foreach (var val in stringValue.Split(','))
							{
								newList.Add(ChangeType(val, elementType));
							}
							field.SetValue(target, newList);
						}
						else
						{
							var innerValue = (value == null) ? value : ChangeType(value, field.PropertyType);
							field.SetValue(target, innerValue);
						}
					}
				}
			}
		}
		/// <summary>
		/// Null for a Nullable&lt;T&gt; target stays null, and a value already of the target type
		/// or its underlying type is returned unchanged. Anything else goes through
		/// Convert.ChangeType to the underlying type; e.g. a long 5 bound for int? becomes int 5.
		/// </summary>
		private object ChangeType(object value, Type destinationType)
		{
			if (Nullable.GetUnderlyingType(destinationType) != null && value == null)
			{
				return null;
			}
			var valueType = value.GetType();
			if (valueType == destinationType || valueType == Nullable.GetUnderlyingType(destinationType))
			{
				return value;
			}
			else
			{
				return Convert.ChangeType(value, Nullable.GetUnderlyingType(destinationType) ?? destinationType);
			}
		}
		/// <summary>
		/// Equality that compares the name and the serialized entries only, with GetHashCode built
		/// from the same fields.
		/// </summary>
		public class Comparer : IEqualityComparer<PipelineConfiguration>
		{
			public static readonly Comparer Instance = new Comparer();
			/// <summary>
			/// Null and empty sequences count as equal; otherwise the elements are compared in
			/// order with this comparer.
			/// </summary>
			public bool Equals(IEnumerable<PipelineConfiguration> x, IEnumerable<PipelineConfiguration> y)
			{
				var xEmpty = x == null || !x.Any();
				var yEmpty = y == null || !y.Any();
				return (xEmpty && yEmpty) || (!xEmpty && !yEmpty && x.SequenceEqual(y, this));
			}
			public bool Equals(PipelineConfiguration x, PipelineConfiguration y)
			{
				if (x == y)
				{
					return true;
				}
				if (x == null || y == null)
				{
					return false;
				}
				// Non-serialized entries are dropped first, so two configurations that differ only
				// in those entries compare equal.
				var xProps = x._properties.Where(p => p.Value.IsSerialized).ToList();
				var yProps = y._properties.Where(p => p.Value.IsSerialized).ToList();
				if (x._name != y._name || xProps.Count != yProps.Count)
				{
					return false;
				}
				for (var i = 0; i < xProps.Count; i++)
				{
					// Position i matches because both lists are sorted by key, hold only the
					// serialized entries and have the same count.
					if ((xProps[i].Key != yProps[i].Key || !Equals(xProps[i].Value, yProps[i].Value)))
					{
						return false;
					}
				}
				return true;
			}
			/// <summary>
			/// Key and declared type must match. List&lt;&gt; values are compared item by item and
			/// others through Object.Equals, so two distinct lists holding the same items count as
			/// equal.
			/// </summary>
			public bool Equals(ConfigProperty x, ConfigProperty y)
			{
				if (x.Key != y.Key || x.ValueType != y.ValueType)
				{
					return false;
				}
				if (x.Value != null && y.Value != null && x.ValueType.IsGenericType && x.ValueType.GetGenericTypeDefinition() == typeof(List<>))
				{
					return ((x.Value as IList).Cast<object>().SequenceEqual((y.Value as IList).Cast<object>()));
				}
				return Object.Equals(x.Value, y.Value);
			}
			/// <summary>
			/// Starts at 17 and adds the name and, for each serialized entry, its key, type and
			/// value as hash * 23 + part. A list value adds each item's hash, so lists with equal
			/// items hash alike, matching Equals.
			/// </summary>
			public int GetHashCode(PipelineConfiguration obj)
			{
				var hash = 17;
				if (obj._name != null)
				{
					hash = (hash * 23) + obj._name.GetHashCode();
				}

				for (var i = 0; i < obj._properties.Count; i++)
				{
					if (!obj._properties.Values[i].IsSerialized)
					{
						continue;
					}
					hash = (hash * 23) + obj._properties.Keys[i].GetHashCode();
					if (obj._properties.Values[i].Key != null)
					{
						hash = (hash * 23) + obj._properties.Values[i].Key.GetHashCode();
					}
					if (obj._properties.Values[i].ValueType != null)
					{
						hash = (hash * 23) + obj._properties.Values[i].ValueType.GetHashCode();
					}
					if (obj._properties.Values[i].Value is IList list)
					{
						foreach (var item in list)
						{
							hash = (hash * 23) + (item != null ? item.GetHashCode() : 0);
						}
					}
					else if (obj._properties.Values[i].Value != null)
					{
						hash = (hash * 23) + obj._properties.Values[i].Value.GetHashCode();
					}
				}
				return hash;
			}
		}
		public class Serializer : SerializerSimple<PipelineConfiguration>
		{
			public override void SerializeContents(PipelineConfiguration value, ISerializationWriter writer)
			{
				writer.Write("Name", value._name);
				writer.WriteBlock("Property", value, value._properties.Count, SerializeProperty);
			}
			public override void DeserializeContents(PipelineConfiguration value, int version, ISerializationReader reader)
			{
				value._name = reader.Read<string>("Name", false);
				reader.ReadBlock("Property", value, DeserializeProperty);
			}
			/// <summary>
			/// Runs once per entry index, so a non-serialized entry still takes its slot but is
			/// written as a null key with no type or value.
			/// </summary>
			private static void SerializeProperty(PipelineConfiguration value, int index, ISerializationWriter writer)
			{
				if (value._properties.Values[index].IsSerialized)
				{
					var cp = value._properties.Values[index];
					writer.Write("Key", cp.Key);
					writer.Write("ValueType", cp.ValueType);
					writer.Write(cp.ValueType, "Value", cp.Value);
				}
				else
				{
					writer.Write("Key", (string)null);
				}
			}
			/// <summary>
			/// A null key marks a skipped entry and nothing more is read for it; every entry read
			/// back is marked serialized.
			/// </summary>
			private static void DeserializeProperty(PipelineConfiguration value, int index, int version, ISerializationReader reader)
			{
				var key = reader.Read<string>("Key", false);
				if (key != null)
				{
					var cp = new ConfigProperty();
					cp.Key = key;
					cp.ValueType = reader.Read<Type>("ValueType", false);
					cp.Value = reader.Read(cp.ValueType, "Value", false);
					cp.IsSerialized = true;
					value._properties.Add(key, cp);
				}
			}
		}
	}
}
