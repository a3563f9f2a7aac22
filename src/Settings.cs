using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Newtonsoft.Json.Linq;
using static Utils;

namespace NortaRio
{
	public sealed class Settings
	{
		private static readonly Lazy<Settings> m_instance = new Lazy<Settings>(() => { return new Settings(); });
		public static Settings sharedInstance
		{
			get { return m_instance.Value; }
		}
		private bool m_dirty = false;
		private JObject m_data = new JObject();

		/**
		<summary>Basic initializer.</summary>
		*/
		public Settings()
		{
			Load();
		}

		/**
		<summary>Destructor, will save settings, if changed.</summary>
		*/
		~Settings()
		{
			// The finalizer goes through the static instance rather than this object, so it only
			// writes if that instance has unsaved changes.
			Save();
		}

		/// <summary>
		/// Loads settings.
		/// </summary>
		private void Load()
		{
			try
			{
				string jsonFile = File.ReadAllText(DefaultSettingsPath);
				// Content shorter than ten characters counts as missing. The throw sends it to the
				// same defaults path as an unreadable file or JSON that fails to parse.
				if ((jsonFile == null) || (jsonFile.Length < 10))
				{
					throw new ArgumentException("Settings file missing or invalid.");
				}
				m_data = JObject.Parse(jsonFile);
			}
			catch (Exception)
			{
				// Any failure, from a missing file to malformed JSON, ends with defaults laid over
				// what m_data already holds. The dirty flag then makes the next save write a
				// complete file.
				LoadDefaults();
			}
		}

		/// <summary>
		/// Reload settings from disk
		/// </summary>
		public static void Reload()
		{
			// The data is cleared before loading, so keys left from the old document cannot
			// survive when the file on disk lacks them.
			sharedInstance.m_data = new JObject();
			sharedInstance.Load();
		}

		/// <summary>
		/// Save settings if changed
		/// </summary>
		public static void Save()
		{
			// Only a dirty document is written, so a save with nothing changed never touches the
			// file. A failed write leaves the flag set, so the next call tries again.
			if (sharedInstance.m_dirty)
			{
				try
				{
					File.WriteAllText(DefaultSettingsPath, sharedInstance.m_data.ToString());
					sharedInstance.m_dirty = false;
				}
				catch (Exception e)
				{
					Error(e.Message);
				}
			}
		}

		/// <summary>
		/// Set default values in json obect
		/// </summary>
		public void LoadDefaults()
		{
			// app settings
			m_data["url"] = "https://assets.example/";
			m_data["api"] = "rpm/v1";
			m_data["log_path"] = DefaultLogPath;
			m_data["data_path"] = DefaultDataPath;
			m_data["anonymous"] = false;
			m_data["request_timeout"] = 30;
			m_data["auto_download"] = false;
			m_data["auto_update"] = false;
			// preferences
			m_data["pref_renderer_idx"] = 0;
			m_data["pref_polycount_idx"] = 0;
			m_data["pref_controlrig_idx"] = 0;
			m_data["ask_at_import"] = false;
			// category ids
			m_data["group_id_product"] = 238;
			m_data["cat_id_posed"] = 240;
			m_data["cat_id_rigged"] = 239;
			m_data["cat_id_animated"] = 3937;
			// Defaults exist only in memory until Save runs, so they are marked dirty to make sure
			// they reach disk.
			m_dirty = true;
		}

		//
		// static getters
		//
		#region Static Getters

		/// <summary>
		/// Some member access demands.
		/// </summary>
		/// <param name="id">The setting identifier.</param>
		/// <param name="def">The default value.</param>
		/// <returns>Setting or default value.</returns>
		public static string GetString(string id, string def = null)
		{
			string value = def;
			if (sharedInstance.m_data.ContainsKey(id))
			{
				try
				{
					value = sharedInstance.m_data[id].Value<string>();
				}
				catch (FormatException) { value = def; }
				catch (ArgumentNullException) { value = def; }
			}
			// A key stored as JSON null comes back as null, so the caller's default is used for it
			// too.
			if (value == null)
			{
				value = def;
			}
			return value;
		}

		/// <summary>
		/// Some member access demands.
		/// </summary>
		/// <param name="id">The setting identifier.</param>
		/// <param name="def">The default value.</param>
		/// <returns>Setting or default value.</returns>
		public static int GetInt(string id, int def = 0)
		{
			int value = def;
			if (sharedInstance.m_data.ContainsKey(id))
			{
				try
				{
					// Only format and null errors fall back to the default. Any other exception,
					// such as an overflow or a failed cast from an object value, reaches the
					// caller.
					value = sharedInstance.m_data[id].Value<int>();
				}
				catch (FormatException) { value = def; }
				catch (ArgumentNullException) { value = def; }
			}
			return value;
		}

		/// <summary>
		/// Some member access demands.
		/// </summary>
		/// <param name="id">The setting identifier.</param>
		/// <param name="def">The default value.</param>
		/// <returns>Setting or default value.</returns>
		public static long GetLong(string id, long def = 0)
		{
			long value = def;
			if (sharedInstance.m_data.ContainsKey(id))
			{
				try
				{
					value = sharedInstance.m_data[id].Value<long>();
				}
				catch (FormatException) { value = def; }
				catch (ArgumentNullException) { value = def; }
			}
			return value;
		}

		/// <summary>
		/// Some member access demands.
		/// </summary>
		/// <param name="id">The setting identifier.</param>
		/// <param name="def">The default value.</param>
		/// <returns>Setting or default value.</returns>
		public static float GetFloat(string id, float def = 0)
		{
			float value = def;
			if (sharedInstance.m_data.ContainsKey(id))
			{
				try
				{
					value = sharedInstance.m_data[id].Value<float>();
				}
				catch (FormatException) { value = def; }
				catch (ArgumentNullException) { value = def; }
			}
			return value;
		}

		/// <summary>
		/// Some member access demands.
		/// </summary>
		/// <param name="id">The setting identifier.</param>
		/// <param name="def">The default value.</param>
		/// <returns>Setting or default value.</returns>
		public static bool GetBool(string id, bool def = false)
		{
			bool value = def;
			if (sharedInstance.m_data.ContainsKey(id))
			{
				try
				{
					value = sharedInstance.m_data[id].Value<bool>();
				}
				catch (FormatException) { value = def; }
				catch (ArgumentNullException) { value = def; }
			}
			return value;
		}

		/// <summary>
		/// Get shopping cart as collection of ids
		/// </summary>
		/// <returns></returns>
		public static Collection<long> GetCart()
		{
			var idColl = new Collection<long>();
			if (sharedInstance.m_data.ContainsKey("cart"))
			{
				try
				{
					// The cast throws InvalidCastException when "cart" is not an array. Only
					// format and null errors are caught, so that exception reaches the caller. On
					// a caught error, the ids read so far are returned.
					foreach (var entry in (JArray)sharedInstance.m_data["cart"])
					{
						long id = (long)entry;
						idColl.Add(id);
					}
				}
				catch (FormatException) { }
				catch (ArgumentNullException) { }
			}
			return idColl;
		}

		/// <summary>
		/// Get download list as collection of ids
		/// </summary>
		/// <returns></returns>
		public static Collection<long> GetDownloads()
		{
			var idColl = new Collection<long>();
			if (sharedInstance.m_data.ContainsKey("download"))
			{
				try
				{
					foreach (var entry in (JArray)sharedInstance.m_data["download"])
					{
						long id = (long)entry;
						idColl.Add(id);
					}
				}
				catch (FormatException) { }
				catch (ArgumentNullException) { }
			}
			return idColl;
		}

		/// <summary>
		/// Get closed message ids as hash set
		/// </summary>
		/// <returns></returns>
		public static HashSet<string> GetClosedMessages()
		{
			var idSet = new HashSet<string>();
			if (sharedInstance.m_data.ContainsKey("messages"))
			{
				try
				{
					foreach (var entry in (JArray)sharedInstance.m_data["messages"])
					{
						// A JSON null entry becomes a null string and is added to the set like any
						// other id.
						var id = (string)entry;
						idSet.Add(id);
					}
				}
				catch (FormatException) { }
				catch (ArgumentNullException) { }
			}
			return idSet;
		}

		#endregion

		//
		// static setters
		//
		#region Static Setters

		/// <summary>
		/// Some member access does changes
		/// </summary>
		/// <param name="id"></param>
		/// <param name="value"></param>
		public static void Set(string id, string value)
		{
			sharedInstance.m_dirty = true;
			sharedInstance.m_data[id] = value;
		}

		/// <summary>
		/// Some member access does changes
		/// </summary>
		/// <param name="id"></param>
		/// <param name="value"></param>
		public static void Set(string id, long value)
		{
			sharedInstance.m_dirty = true;
			sharedInstance.m_data[id] = value;
		}

		/// <summary>
		/// Some member access does changes
		/// </summary>
		/// <param name="id"></param>
		/// <param name="value"></param>
		public static void Set(string id, float value)
		{
			sharedInstance.m_dirty = true;
			sharedInstance.m_data[id] = value;
		}

		/// <summary>
		/// Some member access does changes
		/// </summary>
		/// <param name="id"></param>
		/// <param name="value"></param>
		public static void Set(string id, bool value)
		{
			sharedInstance.m_dirty = true;
			sharedInstance.m_data[id] = value;
		}

		/// <summary>
		/// Store cart contents
		/// </summary>
		/// <param name="cart"></param>
		public static void SetCart(Collection<Data.Asset> cart)
		{
			// The flag is set even when nothing is stored, because a null cart still deletes the
			// key.
			sharedInstance.m_dirty = true;

			JArray idArray = null;
			// A null cart removes the key, while an empty one stores an empty array. GetCart
			// returns an empty collection in both cases.
			if (cart != null)
			{
				idArray = new JArray();
				foreach (var asset in cart)
				{
					idArray.Add(asset.Id);
				}
			}
			if (idArray == null)
			{
				sharedInstance.m_data.Remove("cart");
			}
			else
			{
				sharedInstance.m_data["cart"] = idArray;
			}
		}

		/// <summary>
		/// store download list
		/// </summary>
		/// <param name="dl">Download List</param>
		public static void SetDownloads(Collection<Data.Asset> dl)
		{
			sharedInstance.m_dirty = true;

			// This follows the cart rules: null removes "download", and an empty list stores an
			// empty array.
			JArray idArray = null;
			if (dl != null)
			{
				idArray = new JArray();
				foreach (var asset in dl)
				{
					idArray.Add(asset.Id);
				}
			}
			if (idArray == null)
			{
				sharedInstance.m_data.Remove("download");
			}
			else
			{
				sharedInstance.m_data["download"] = idArray;
			}
		}

		/// <summary>
		/// Add a download item
		/// </summary>
		/// <param name="id"></param>
		public static void AddDownload(long id)
		{
			// The flag is set before the try, so a save happens even if adding fails or the id was
			// already present.
			sharedInstance.m_dirty = true;
			try
			{
				JArray idArray = null;
				if (sharedInstance.m_data.ContainsKey("download"))
				{
					idArray = (JArray)sharedInstance.m_data["download"];
				}
				else
				{
					idArray = new JArray();
					// The new array is placed in the document first and then filled through the
					// same reference.
					sharedInstance.m_data["download"] = idArray;
				}
				bool found = false;
				// The scan keeps ids unique. Adding 5 to [3, 5] leaves it unchanged, while adding
				// 7 gives [3, 5, 7].
				foreach (var entry in idArray)
				{
					if (entry.Value<long>() == id)
					{
						found = true;
						break;
					}
				}

				if (!found)
				{
					idArray.Add(id);
				}
			}
			catch (Exception ex)
			{
				Debug(ex.ToString());
			}
		}

		/// <summary>
		/// Remove a download item
		/// </summary>
		/// <param name="id"></param>
		public static void RemoveDownload(long id)
		{
			try
			{
				if (sharedInstance.m_data.ContainsKey("download"))
				{
					// The list is rebuilt rather than edited in place. Removing 5 from [5, 3, 5]
					// gives [3], since every match is dropped. A missing key leaves both the data
					// and the flag unchanged.
					sharedInstance.m_dirty = true;
					JArray idArrayOld = (JArray)sharedInstance.m_data["download"];
					var idArrayNew = new JArray();
					foreach (var entry in idArrayOld)
					{
						if (entry.Value<long>() != id)
						{
							idArrayNew.Add(entry);
						}
					}
					sharedInstance.m_data["download"] = idArrayNew;
				}
			}
			catch (Exception ex)
			{
				Debug(ex.ToString());
			}
		}

		/// <summary>
		/// Add a closed message
		/// </summary>
		/// <param name="id"></param>
		public static void AddMessage(string id)
		{
			sharedInstance.m_dirty = true;
			try
			{
				JArray idArray = null;
				if (sharedInstance.m_data.ContainsKey("messages"))
				{
					idArray = (JArray)sharedInstance.m_data["messages"];
				}
				else
				{
					idArray = new JArray();
					sharedInstance.m_data["messages"] = idArray;
				}
				bool found = false;
				foreach (var entry in idArray)
				{
					// Ids are compared by ordinal string equality, so ids that differ only in
					// letter case are both stored.
					if (entry.Value<string>() == id)
					{
						found = true;
						break;
					}
				}

				if (!found)
				{
					idArray.Add(id);
				}
			}
			catch (Exception ex)
			{
				Debug(ex.ToString());
			}
		}

		#endregion
	}
}
