/*
 * Base for idle conditions that keep counters, timestamps and strings in the product registry
 * store and read an interval setting from configuration. Integer and date values live under a key
 * built from a prefix and an item name. When perCondition is set, a pooled separator and the
 * condition's Name are appended. String values append Name directly, with no separator. Read
 * helpers log failures and fall back to 0, null or DateTime.MinValue, so callers cannot tell a
 * missing value from an error.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Util.Cyan;
using Util.IO;

namespace Notifications
{
	internal abstract class RegistryBackedCheck : IdleCondition
	{
		protected long intervalSeconds;

		public RegistryBackedCheck(string name, IEnumerable<Condition> conditions)
			: base(name, conditions)
		{
		}

		public int MaxCountPerName { get; set; }

		/// <summary>
		/// The base class gets the first chance at each key; only if it declines is the pooled
		/// interval key tried, and any other key returns false.
		/// </summary>
		public override bool IsMatch(string key, string value)
		{
			if (base.IsMatch(key, value))
				return true;

			if (key == StringPool.ReadPooledString(74243))
			{
				// The parsed duration is kept in intervalSeconds and written out by ToCSV.
				intervalSeconds = NotificationConfigLoader.ParseDuration(value);
				return true;
			}

			return false;
		}

		public override void ToCSV(ref string s)
		{
			base.ToCSV(ref s);
			s += StringPool.ReadPooledString(74282) + intervalSeconds;
			s += StringPool.ReadPooledString(74325) + MaxCountPerName;
		}

		protected int ReadRegistryInt(string itemName, string keyPrefix, bool perCondition)
		{
			if (string.IsNullOrWhiteSpace(itemName))
				return 0;

			var productInfo = CyanProductInfo.Current;
			try
			{
				keyPrefix = BuildKey(itemName, keyPrefix, perCondition);
				int result = 0;
				object value = productInfo.GetRegistryValue(keyPrefix);
				// A stored value that is not a boxed int makes this cast throw, which is logged
				// and yields 0.
				if (value != null)
					result = (int)value;
				return result;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}

			return 0;
		}

		/// <summary>
		/// A blank item name writes nothing; otherwise the value is stored as a DWord under the
		/// built key.
		/// </summary>
		protected void WriteRegistryInt(string itemName, string keyPrefix, int value, bool perCondition)
		{
			if (string.IsNullOrWhiteSpace(itemName))
				return;

			var productInfo = CyanProductInfo.Current;
			try
			{
				keyPrefix = BuildKey(itemName, keyPrefix, perCondition);
				productInfo.SetRegistryValue(keyPrefix, value, RegistryValueKind.DWord, false);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		protected void WriteRegistryString(string value, string key, bool perCondition)
		{
			// Blank or whitespace values are skipped, so this cannot clear a stored string.
			if (string.IsNullOrWhiteSpace(value))
				return;

			var productInfo = CyanProductInfo.Current;
			try
			{
				string fullKey = key;
				if (perCondition)
				{
					string suffix = AsKeyPart(Name);
					fullKey += suffix;
				}
				productInfo.SetRegistryValue(fullKey, value, RegistryValueKind.String, false);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Returns null when the value is absent or the read fails; a non-string value makes the
		/// cast throw, which is logged.
		/// </summary>
		protected string ReadRegistryString(string key, bool perCondition)
		{
			var productInfo = CyanProductInfo.Current;
			try
			{
				if (perCondition)
				{
					string suffix = AsKeyPart(Name);
					key += suffix;
				}
				object value = productInfo.GetRegistryValue(key);
				if (value != null)
					return (string)value;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}

			return null;
		}

		/// <summary>
		/// With prefix P, item X and Name N, this gives PX without perCondition, or PX, then the
		/// pooled separator, then N with it.
		/// </summary>
		private string BuildKey(string itemName, string keyPrefix, bool perCondition)
		{
			string itemPart = AsKeyPart(itemName);
			keyPrefix += itemPart;
			if (perCondition)
			{
				string suffix = AsKeyPart(Name);
				keyPrefix = keyPrefix + StringPool.ReadPooledString(74360) + suffix;
			}
			return keyPrefix;
		}

		/// <summary>
		/// Stores the current UTC time, not a caller-supplied one.
		/// </summary>
		protected void WriteRegistryDateTime(string itemName, string keyPrefix, bool perCondition)
		{
			if (string.IsNullOrWhiteSpace(itemName))
				return;

			var productInfo = CyanProductInfo.Current;
			DateTime now = DateTime.UtcNow;
			try
			{
				keyPrefix = BuildKey(itemName, keyPrefix, perCondition);
				productInfo.SaveDateTime(keyPrefix, now, false);
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		/// <summary>
		/// Takes the prefix before the item, the reverse of WriteRegistryDateTime, and does no
		/// blank-name check.
		/// </summary>
		protected DateTime ReadRegistryDateTime(string keyPrefix, string itemName, bool perCondition)
		{
			var productInfo = CyanProductInfo.Current;
			try
			{
				keyPrefix = BuildKey(itemName, keyPrefix, perCondition);
				DateTime? saved = productInfo.GetRegistryDateTime(keyPrefix);
				if (saved.HasValue)
					return saved.Value;
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// Returns text unchanged, so names enter keys exactly as given.
		/// </summary>
		private static string AsKeyPart(string text)
		{
			return text;
		}
	}
}
