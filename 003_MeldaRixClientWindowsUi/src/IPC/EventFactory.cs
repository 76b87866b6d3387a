/*
 * A process-wide singleton that maps each registered type's full name to its Type and deserializes
 * JSON into that type with Newtonsoft.Json.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MeldaRix.Client.Windows.Ui.IPC
{
	internal class EventFactory
	{
		private static string LogTag = "[EventFactory]";
		private static readonly object Locker = new object();
		private static EventFactory instance = null;

		public static EventFactory Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner one stops two threads that both saw null from creating two
				// instances.
				if (instance == null)
				{
					lock (Locker)
					{
						if (instance == null)
						{
							instance = new EventFactory();
						}
					}
				}
				return instance;
			}
		}

		private readonly Dictionary<string, Type> registeredType = new Dictionary<string, Type>();

		private EventFactory()
		{
		}

		private void Register<T>()
		{
			Type type = typeof(T);
			registeredType.Add(type.FullName, type);
		}

		public object Create(string typeName, string jsonData)
		{
			// A name that was never registered throws instead of returning null.
			if (!registeredType.TryGetValue(typeName, out Type type))
			{
				throw new Exception($"{LogTag} Unregistered type [{typeName}]");
			}
			return JsonConvert.DeserializeObject(jsonData, type);
		}
	}
}
