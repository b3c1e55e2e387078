/*
 * Keeps per-order auto-closing records in memory and saves them as JSON in data.json under the
 * plugin's data storage directory. The list loads once, when Storage is first touched. AddData and
 * RemoveOutdatedData change only memory, so callers must call Save to write the list out;
 * UnignoreData saves on its own.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Plugin.AutoClosing.App
{
	public static class Storage
	{
		private static readonly object lock_obj = new object();

		private static List<AutoClosingData> Data
		{
			get;
			set;
		}
		/// <summary>
		/// A missing file, a literal null in the file, or any read or parse error all leave an
		/// empty list, and only the error path also writes that empty list back.
		/// </summary>
		static Storage()
		{
			try
			{
				var fileName = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
				if(!File.Exists(fileName))
				{
					Data = new List<AutoClosingData>();
				}
				else
				{
					Data = JsonConvert.DeserializeObject<List<AutoClosingData>>(File.ReadAllText(fileName));
					if (Data is null) Data = new List<AutoClosingData>();
				}
			}
			catch
			{
				Data = new List<AutoClosingData>();
				Save();
			}
		}

		public static void AddData(AutoClosingData item)
		{
			Data.Add(item);
		}

		public static void Save()
		{
			lock (lock_obj)
			{
				var fileName = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
				string json = JsonConvert.SerializeObject(Data);
				File.WriteAllText(fileName, json);
			}
		}

		internal static AutoClosingData GetData(Guid orderId)
		{
			// More than one entry per order can exist, and the one added last is returned.
			return Data.LastOrDefault(a => a.OrderId == orderId);
		}

		internal static void RemoveOutdatedData()
		{
			// Keeps exactly the entries whose Closed is false, whatever their Ignore flag.
			Data = Data.Where(x => !x.Closed || (!x.Ignore && !x.Closed)).ToList();
		}

		internal static void UnignoreData()
		{
			var guids = string.Join(", ", Data.Where(x => x.Ignore && !x.Closed).Select(x => x.OrderId));
			PluginContext.Logger.Info("Set ignore = false for orders: " + guids);
			Data.ForEach(a =>
			{
				a.Ignore = false;
			});
			Save();
		}
	}

	public class AutoClosingData
	{
		public Guid OrderId { get; set; }
		public bool AutoClosing { get; set; }
		public bool Closed { get; set; }
		public int AttemptsCount { get; set; }
		public bool Ignore { get; set; }
	}
}
