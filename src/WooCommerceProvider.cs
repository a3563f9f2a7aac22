using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NortaRio;
using NortaRio.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
namespace NortaRio
{
	public class WooCommerceProvider
	{
		private DownloadManager m_dlm;

		private string m_baseUrl;

		private static HttpClient m_http;

		private AccessToken m_accessToken;

		private JArray m_globalLibrary;

		private Dictionary<long, JObject> m_libraryIndex;

		private JArray m_userLibrary;

		private JObject m_catags;

		private CookieContainer m_cc;

		public string UserLibraryPath
		{
			get
			{
				return Path.Combine(new string[]
				{
					Settings.GetString("data_path", Utils.DefaultDataPath),
					"user.dat"
				});
			}
		}

		public string LibraryPath
		{
			get
			{
				return Path.Combine(new string[]
				{
					Settings.GetString("data_path", Utils.DefaultDataPath),
					"global.dat"
				});
			}
		}

		public string CatagsPath
		{
			get
			{
				return Path.Combine(new string[]
				{
					Settings.GetString("data_path", Utils.DefaultDataPath),
					"catags.dat"
				});
			}
		}

		public ObservableCollection<Asset> Assets
		{
			get;
			private set;
		}

		public Dictionary<long, Catag> Categories
		{
			get;
			private set;
		}

		public Dictionary<long, Catag> Tags
		{
			get;
			private set;
		}

		public WooCommerceProvider(string url, DownloadManager dlm)
		{
			// Sets the allowed TLS versions for the whole process, not just this client.
			ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
			this.m_baseUrl = url;
			this.m_dlm = dlm;
			this.m_accessToken = new AccessToken(null, 0);
			this.Assets = new ObservableCollection<Asset>();
			// The HttpClient is static and shared by every instance. Rebuilding it cancels
			// requests pending on the old client and drops its cookies.
			WooCommerceProvider.m_http = this.InitHttpClient(WooCommerceProvider.m_http, true);
			this.m_dlm.SetWooCommerceProvider(this);
		}

		private HttpClient InitHttpClient(HttpClient client = null, bool saveCookies = true)
		{
			bool flag = client != null;
			if (flag)
			{
				client.CancelPendingRequests();
			}
			CookieContainer cookieContainer = new CookieContainer();
			HttpClientHandler httpClientHandler = new HttpClientHandler();
			httpClientHandler.UseCookies = true;
			httpClientHandler.CookieContainer = cookieContainer;
			client = new HttpClient(httpClientHandler);
			client.Timeout = new TimeSpan(0, 0, Settings.GetInt("request_timeout", 20));
			client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
			client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
			client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 6.3; WOW64; rv:56.0) Gecko/20100101 Firefox/56.0");
			client.DefaultRequestHeaders.Referrer = new Uri(this.m_baseUrl);
			bool flag2 = saveCookies;
			if (flag2)
			{
				// m_cc always refers to the cookie container of the latest client built with
				// saveCookies.
				this.m_cc = cookieContainer;
			}
			return client;
		}

		private void LogWordpressError(string method, JObject error, Exception e = null)
		{
			string str = "rest_fatal_error";
			int num = 500;
			string text = "No response from server";
			bool flag = error != null;
			if (flag)
			{
				try
				{
					str = error["code"].Value<string>();
					text = error["message"].Value<string>();
					// The status is read from the top level or from data.status, the two shapes
					// handled here.
					num = (error.ContainsKey("status") ? error["status"].Value<int>() : error["data"]["status"].Value<int>());
					bool flag2 = e != null;
					if (flag2)
					{
						text = text + " (" + e.ToString() + ")";
					}
				}
				catch (Exception)
				{
					try
					{
						text = error.ToString();
						str = "rest_unknown_error";
						num = 500;
					}
					catch (Exception)
					{
					}
				}
			}
			else
			{
				bool flag3 = e != null;
				if (flag3)
				{
					str = e.GetType().ToString();
					text = e.Message;
				}
			}
			Utils.Error(string.Concat(new object[]
			{
				"[",
				method,
				"][",
				str,
				"][",
				num,
				"]",
				text
			}));
		}

		/// <summary>
		/// Returns the parsed JSON, or null on any failure. With fpath set, the body is written to
		/// that file unparsed and a fixed success object is returned instead.
		/// </summary>
		private async Task<JObject> HttpGet(string api, Params p = null, string fpath = null)
		{
			JObject ret = null;
			bool flag = p != null;
			if (flag)
			{
				api += p.Get();
			}
			try
			{
				bool flag2 = fpath == null;
				if (flag2)
				{
					ret = JObject.Parse(await WooCommerceProvider.m_http.GetStringAsync(this.m_baseUrl + api));
				}
				else
				{
					using (Stream response = await WooCommerceProvider.m_http.GetStreamAsync(this.m_baseUrl + api))
					{
						using (FileStream outStream = new FileStream(fpath, FileMode.Create))
						{
							await response.CopyToAsync(outStream);
							// Callers check code == "success" and then read the file themselves.
							ret = JObject.Parse("{\"code\":\"success\",\"message\":\"OK\",\"status\":\"200\"}");
						}
					}
				}
			}
			catch (Exception ex)
			{
				Utils.Error(ex.Message);
			}
			return ret;
		}

		private async Task<JObject> HttpPost(string api, Params p)
		{
			JObject ret = null;
			try
			{
				HttpResponseMessage response = await WooCommerceProvider.m_http.PostAsync(this.m_baseUrl + api, p.Post());
				string s = await response.Content.ReadAsStringAsync();
				ret = JObject.Parse(s);
			}
			catch (Exception ex)
			{
				Utils.Error(ex.Message);
			}
			return ret;
		}

		public async Task<bool> LoginAsync(string user, string pass)
		{
			bool ret = false;
			bool flag = user == null || pass == null;
			bool result2;
			if (flag)
			{
				result2 = ret;
			}
			else
			{
				Params p = new Params();
				p["username"] = user;
				p["password"] = pass;
				JObject ret2 = await HttpPost("logintoken", p);
				try
				{
					// A null response or a missing field throws and is handled in the catch.
					this.m_accessToken = new AccessToken(ret2["token"].Value<string>(), ret2["time"].Value<int>());
					ret = this.m_accessToken.isValid();
					bool flag2 = ret && Settings.GetBool("anonymous", false);
					if (flag2)
					{
						Settings.Set("anonymous", false);
						Settings.Save();
					}
				}
				catch (Exception)
				{
					// A server answer with code "error" clears the stored password, so the next
					// automatic login does not reuse it.
					bool flag3 = ret2 != null && ret2.ContainsKey("code") && ret2["code"].Value<string>() == "error";
					if (flag3)
					{
						Settings.Set("password", null);
					}
					this.LogWordpressError("logintoken", ret2, null);
				}
				bool flag4 = ret;
				if (flag4)
				{
					ret = await this.GetUserInfoAsync();
					Utils.Debug("AccessToken received");
				}
				result2 = ret;
			}
			return result2;
		}

		/// <summary>
		/// Logs in again with the stored credentials only when forced or when the token is invalid.
		/// The stored password is passed through Utils.Decrypt first.
		/// </summary>
		private async Task<bool> LoginAsync(bool force = false)
		{
			bool ret = true;
			bool flag = force || this.m_accessToken == null || !this.m_accessToken.isValid();
			if (flag)
			{
				ret = await this.LoginAsync(Settings.GetString("username", null), Utils.Decrypt(Settings.GetString("password", null)));
			}
			return ret;
		}

		private async Task<bool> GetLibraryAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetLibraryAsync");
			bool flag = Settings.GetBool("anonymous", false);
			if (!flag)
			{
				flag = await this.LoginAsync(false);
			}
			bool flag2 = flag;
			if (flag2)
			{
				JObject ret2 = await this.HttpGet("library", null, this.LibraryPath);
				try
				{
					bool flag3 = ret2 != null && ret2["code"].ToString().Equals("success");
					if (flag3)
					{
						// The file just written is read back, so memory matches the cache on disk.
						this.m_globalLibrary = JArray.Parse(File.ReadAllText(this.LibraryPath));
						ret = true;
						Utils.Debug("end GetLibraryAsync");
					}
					else
					{
						throw new ArgumentException("HttpGet response invalid.");
					}
				}
				catch (Exception ex)
				{
					this.LogWordpressError("library", ret2, ex);
				}
			}
			return ret;
		}

		private async Task<bool> GetUserLibraryAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetUserLibraryAsync");
			// The login result is ignored here, and the request is sent with whatever token is
			// present.
			await this.LoginAsync(false);
			Params p = new Params(this.m_accessToken);
			JObject ret2 = await this.HttpGet("user_library", p, this.UserLibraryPath);
			try
			{
				bool flag2 = ret2 != null && ret2["code"].ToString().Equals("success");
				if (flag2)
				{
					this.m_userLibrary = JArray.Parse(File.ReadAllText(this.UserLibraryPath));
					ret = true;
					Utils.Debug("end GetUserLibraryAsync");
				}
				else
				{
					throw new ArgumentException("HttpGet response invalid.");
				}
			}
			catch (Exception ex)
			{
				this.LogWordpressError("user_library", ret2, ex);
			}
			return ret;
		}

		private async Task<bool> GetCatagsAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetCatagsAsync");
			bool flag = Settings.GetBool("anonymous", false);
			if (!flag)
			{
				flag = await this.LoginAsync(false);
			}
			bool flag2 = flag;
			if (flag2)
			{
				JObject ret2 = await this.HttpGet("catags", null, this.CatagsPath);
				try
				{
					bool flag3 = ret2 != null && ret2["code"].ToString().Equals("success");
					if (flag3)
					{
						this.m_catags = JObject.Parse(File.ReadAllText(this.CatagsPath));
						ret = true;
						Utils.Debug("end GetCatagsAsync");
					}
					else
					{
						throw new ArgumentException("HttpGet response invalid.");
					}
				}
				catch (Exception ex)
				{
					this.LogWordpressError("catags", ret2, ex);
				}
			}
			return ret;
		}

		private async Task<bool> GetUserInfoAsync()
		{
			bool ret = true;
			Utils.Debug("begin GetUserInfoAsync");
			JObject userInfo = await this.HttpGet("user_info", new Params(this.m_accessToken), null);
			try
			{
				Settings.Set("first_name", userInfo["firstname"].Value<string>());
				Settings.Set("last_name", userInfo["lastname"].Value<string>());
				Settings.Set("email", userInfo["email"].Value<string>());
				Settings.Set("currency", userInfo["currency"].Value<string>());
				// The discount is stored as compact JSON text, which UpdateCurrencyAndDiscount
				// parses later.
				Settings.Set("discount", userInfo["discount"].ToString(Formatting.None, new JsonConverter[0]));
				Settings.Save();
			}
			catch (Exception ex)
			{
				ret = false;
				this.LogWordpressError("user_info", userInfo, ex);
			}
			Utils.Debug("end GetUserInfoAsync");
			return ret;
		}

		public async Task<bool> CheckoutCart(IEnumerable<Asset> assets)
		{
			bool ret = false;
			bool flag = await this.StartSession(WooCommerceProvider.m_http) != null;
			if (flag)
			{
				List<long> batch = null;
				List<List<long>> ids = new List<List<long>>();
				using (IEnumerator<Asset> enumerator = assets.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Asset a = enumerator.Current;
						flag = (batch == null);
						if (flag)
						{
							batch = new List<long>();
						}
						flag = !a.IsOwned;
						if (flag)
						{
							batch.Add(a.Id);
						}
						// A batch is closed once it holds more than 7 ids, so each request carries
						// at most 8. For example, 20 unowned assets go out as batches of 8, 8 and
						// 4. Owned assets are skipped but still start a batch, so the list can end
						// with an empty batch.
						flag = (batch.Count > 7);
						if (flag)
						{
							ids.Add(batch);
							batch = null;
						}
					}
				}
				flag = (batch != null);
				if (flag)
				{
					ids.Add(batch);
				}
				bool isFirst = true;
				using (List<List<long>>.Enumerator enumerator2 = ids.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						List<long> list = enumerator2.Current;
						JArray json = JArray.FromObject(list);
						Params p = new Params();
						// The first request uses "add" and every later one "addnext". Posting
						// stops at the first failed batch, and batches already posted stay in the
						// cart.
						p["method"] = (isFirst ? "add" : "addnext");
						// Line breaks are replaced with spaces so the JSON array is sent as a
						// single line.
						p["data"] = json.ToString().Replace("\n\r", " ").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
						JObject ret2 = await this.HttpPost("cart", p);
						ret = (ret2 != null && ret2["cart"] != null);
						isFirst = false;
						flag = !ret;
						if (flag)
						{
							this.LogWordpressError("cart", ret2, null);
							break;
						}
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// With no images of its own, the parent's list is used. The recursive call passes no
		/// parent, so lookup climbs until no parent is found in the index.
		/// </summary>
		private List<string> GetImageUrlList(JObject product, JObject parent = null)
		{
			List<string> ret = new List<string>();
			try
			{
				foreach (JToken jtoken in (IEnumerable<JToken>)product["images"])
				{
					JValue i = (JValue)jtoken;
					ret.Add(i.Value<string>());
				}
				bool flag = ret.Count == 0;
				if (flag)
				{
					bool flag2 = parent == null;
					if (flag2)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					bool flag3 = parent != null;
					if (flag3)
					{
						ret = this.GetImageUrlList(parent, null);
					}
				}
				else
				{
					// Own image urls are sorted, so Image (the first entry) is the smallest url.
					ret.Sort();
				}
			}
			catch (Exception ex)
			{
				Utils.Error("unable to parse library item: " + ex.Message + " object: " + product.ToString());
			}
			return ret;
		}

		private string GetVideoUrl(JObject product, JObject parent = null)
		{
			string ret = null;
			try
			{
				bool flag = product.ContainsKey("videolink");
				if (flag)
				{
					ret = product["videolink"].Value<string>();
				}
				// A link shorter than 3 characters counts as missing and falls back to the
				// parent's.
				bool flag2 = ret == null || ret.Count<char>() < 3;
				if (flag2)
				{
					bool flag3 = parent == null;
					if (flag3)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					bool flag4 = parent != null;
					if (flag4)
					{
						ret = this.GetVideoUrl(parent, null);
					}
				}
			}
			catch (Exception ex)
			{
				ret = null;
				Utils.Error("unable to find videolink; item: " + ex.Message + " object: " + product.ToString());
			}
			bool flag5 = ret == null || ret.Count<char>() <= 0;
			string result;
			if (flag5)
			{
				result = null;
			}
			else
			{
				result = ret;
			}
			return result;
		}

		private HashSet<Catag> GetCategoryList(JObject product, JObject parent = null)
		{
			HashSet<Catag> ret = new HashSet<Catag>();
			try
			{
				foreach (JToken jtoken in (IEnumerable<JToken>)product["cats"])
				{
					JValue j = (JValue)jtoken;
					Catag c = null;
					bool flag = this.Categories.TryGetValue(j.Value<long>(), out c);
					if (flag)
					{
						ret.Add(c);
					}
				}
				bool flag2 = ret.Count == 0;
				if (flag2)
				{
					bool flag3 = parent == null;
					if (flag3)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					bool flag4 = parent != null;
					if (flag4)
					{
						ret = this.GetCategoryList(parent, null);
					}
				}
			}
			catch (Exception ex)
			{
				Utils.Error("unable to parse library item: " + ex.Message + " object: " + product.ToString());
			}
			return ret;
		}

		private HashSet<Catag> GetTagList(JObject product, JObject parent = null)
		{
			HashSet<Catag> ret = new HashSet<Catag>();
			try
			{
				foreach (JToken jtoken in (IEnumerable<JToken>)product["tags"])
				{
					JValue j = (JValue)jtoken;
					Catag t = null;
					bool flag = this.Tags.TryGetValue(j.Value<long>(), out t);
					if (flag)
					{
						ret.Add(t);
					}
				}
				bool flag2 = ret.Count == 0;
				if (flag2)
				{
					bool flag3 = parent == null;
					if (flag3)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					bool flag4 = parent != null;
					if (flag4)
					{
						ret = this.GetTagList(parent, null);
					}
				}
			}
			catch (Exception ex)
			{
				Utils.Error("unable to parse library item: " + ex.Message + " object: " + product.ToString());
			}
			return ret;
		}

		private JObject GetProductById(long id)
		{
			JObject ret = null;
			try
			{
				// Returns null for unknown ids, and also before the index has been built.
				bool flag = this.m_libraryIndex.ContainsKey(id);
				if (flag)
				{
					ret = this.m_libraryIndex[id];
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		private void BuildLibraryIndex()
		{
			bool flag = this.m_libraryIndex == null;
			if (flag)
			{
				this.m_libraryIndex = new Dictionary<long, JObject>();
			}
			else
			{
				this.m_libraryIndex.Clear();
			}
			foreach (JToken jtoken in this.m_globalLibrary)
			{
				JObject j = (JObject)jtoken;
				try
				{
					// Entries with a duplicate or missing id are skipped; for duplicates the first
					// one is kept.
					this.m_libraryIndex.Add(j["id"].Value<long>(), j);
				}
				catch (Exception)
				{
				}
			}
		}

		private void BuildCatagIndex()
		{
			bool flag = this.Categories == null;
			if (flag)
			{
				this.Categories = new Dictionary<long, Catag>();
			}
			else
			{
				this.Categories.Clear();
			}
			using (IEnumerator<JToken> enumerator = this.m_catags["categories"].Value<JArray>().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					JObject j = (JObject)enumerator.Current;
					Catag c = new Catag
					{
						Id = j["cat_ID"].Value<long>(),
						ParentId = j["parent"].Value<long>(),
						Name = j["name"].Value<string>()
					};
					this.Categories.Add(c.Id, c);
				}
			}
			foreach (KeyValuePair<long, Catag> keyValuePair in this.Categories)
			{
				bool flag2 = keyValuePair.Value.ParentId != 0L;
				if (flag2)
				{
					// Throws if a parent id is not among the loaded categories.
					keyValuePair.Value.Parent = this.Categories[keyValuePair.Value.ParentId];
				}
			}
			bool flag3 = this.Tags == null;
			if (flag3)
			{
				this.Tags = new Dictionary<long, Catag>();
			}
			else
			{
				this.Tags.Clear();
			}
			using (IEnumerator<JToken> enumerator = this.m_catags["tags"].Value<JArray>().GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					JObject j = (JObject)enumerator.Current;
					Catag t = new Catag
					{
						Id = j["cat_ID"].Value<long>(),
						ParentId = j["parent"].Value<long>(),
						Name = j["name"].Value<string>()
					};
					this.Tags.Add(t.Id, t);
				}
			}
			foreach (KeyValuePair<long, Catag> keyValuePair2 in this.Tags)
			{
				bool flag4 = keyValuePair2.Value.ParentId != 0L;
				if (flag4)
				{
					keyValuePair2.Value.Parent = this.Tags[keyValuePair2.Value.ParentId];
				}
			}
		}

		public void UpdateAssets()
		{
			bool flag = this.m_globalLibrary == null || this.m_catags == null;
			if (flag)
			{
				Utils.Debug("unable to update asset-data.");
			}
			else
			{
				bool anonymous = Settings.GetBool("anonymous", false);
				List<long> localAssetIds = new List<long>();
				// Asset folders are named with an "rp_" prefix, and the id is the text after the
				// last underscore. For example, "rp_model_123" gives 123. Folders that do not
				// parse are ignored.
				foreach (string path in Directory.GetDirectories(Settings.GetString("data_path", null)))
				{
					try
					{
						bool flag2 = path.Split(new char[]
						{
							'\\'
						}).Last<string>().StartsWith("rp_");
						if (flag2)
						{
							localAssetIds.Add(long.Parse(path.Split(new char[]
							{
								'_'
							}).Last<string>()));
						}
					}
					catch (Exception)
					{
					}
				}
				List<Asset> tmpBundleAssets = new List<Asset>();
				this.Assets.Clear();
				long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				foreach (JToken jtoken in this.m_globalLibrary)
				{
					JObject p = (JObject)jtoken;
					try
					{
						long productId = p["id"].Value<long>();
						long oriProductId = productId;
						long[] bundleIds = null;
						long parentProductId = p["parent"].Value<long>();
						long purchaseTime = 0L;
						bool isOwned = false;
						bool isBundle = false;
						string filename = null;
						string productUrl = null;
						// Products whose parent is 0 are skipped entirely, so only products with a
						// parent become assets.
						bool flag3 = parentProductId == 0L;
						if (!flag3)
						{
							bool flag4 = this.m_userLibrary != null;
							if (flag4)
							{
								// The whole user library is scanned for every product. If several
								// entries share the id, the values from the last one win.
								foreach (JToken jtoken2 in this.m_userLibrary)
								{
									JObject l = (JObject)jtoken2;
									try
									{
										bool flag5 = productId == l["id"].Value<long>();
										if (flag5)
										{
											isOwned = true;
											oriProductId = l["ori_id"].Value<long>();
											filename = (l.ContainsKey("filename") ? l["filename"].Value<string>() : null);
											productUrl = l["link"].Value<string>();
											purchaseTime = l["purchase_time"].Value<long>();
											bool flag6 = l.ContainsKey("bundle_ids");
											if (flag6)
											{
												string sIds = l["bundle_ids"].Value<string>();
												bool flag7 = sIds != null && sIds.Length > 0;
												if (flag7)
												{
													// A bundle_ids string that does not parse as longs,
													// such as "1,,2", throws into the catch below and is
													// logged.
													bundleIds = Array.ConvertAll<string, long>(sIds.Split(new char[]
													{
														','
													}), new Converter<string, long>(long.Parse));
													bool flag8 = bundleIds.Length != 0;
													if (flag8)
													{
														isBundle = true;
													}
												}
											}
										}
									}
									catch (Exception)
									{
										Utils.Debug("unable to parse user_library item");
									}
								}
							}
							float salePrice = -1f;
							long saleDate = now - 1L;
							bool result = false;
							bool flag9 = p.ContainsKey("sale_price_dates_to");
							if (flag9)
							{
								result = long.TryParse(p["sale_price_dates_to"].Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out saleDate);
							}
							// The sale price applies when there is no end date, when the end date
							// does not parse, or when it is still in the future. Otherwise
							// salePrice stays -1, which here means no sale.
							bool flag10 = !result || saleDate > now;
							if (flag10)
							{
								bool flag11 = !float.TryParse(p["sale_price"].Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out salePrice);
								if (flag11)
								{
									salePrice = -1f;
								}
							}
							JObject parentProduct = this.GetProductById(parentProductId);
							string productTitle = (parentProduct != null) ? parentProduct["title"].Value<string>() : p["title"].Value<string>();
							List<string> imageUrlList = this.GetImageUrlList(p, parentProduct);
							HashSet<Catag> categories = this.GetCategoryList(p, parentProduct);
							HashSet<Catag> tags = this.GetTagList(p, parentProduct);
							Asset asset = new Asset
							{
								Id = productId,
								ParentId = parentProductId,
								OriId = oriProductId,
								Name = p["name"].Value<string>(),
								Title = productTitle,
								Description = p["description"].Value<string>(),
								ShortDescription = p["short_description"].Value<string>(),
								PriceRegularEuro = p["regular_price"].Value<float>(),
								PriceSaleEuro = salePrice,
								RegularCurrencyPrices = p["regular_currency_prices"].Value<string>(),
								SaleCurrencyPrices = p["sale_currency_prices"].Value<string>(),
								Images = imageUrlList,
								Image = imageUrlList.FirstOrDefault<string>(),
								Video = this.GetVideoUrl(p, parentProduct),
								Categories = categories,
								Tags = tags,
								Filename = filename,
								Url = productUrl,
								IsOwned = isOwned,
								IsLocal = false,
								IsPosed = categories.Contains(this.Categories[Settings.GetLong("cat_id_posed", 0L)]),
								IsRigged = categories.Contains(this.Categories[Settings.GetLong("cat_id_rigged", 0L)]),
								IsAnimated = categories.Contains(this.Categories[Settings.GetLong("cat_id_animated", 0L)]),
								UploadTime = p["upload_time"].Value<long>(),
								PurchaseTime = purchaseTime,
								Popularity = p["popularity"].Value<int>(),
								NeedUpdate = false,
								IsBundle = (isBundle || categories.Contains(this.Categories[9L])),
								IsBundleChild = false,
								BundleIds = bundleIds
							};
							// An asset is listed only if it is in at least one of the posed,
							// rigged or animated categories. A category id from settings that is
							// missing from Categories throws KeyNotFoundException, and the catch
							// below then drops the product.
							bool flag12 = !asset.IsPosed && !asset.IsRigged && !asset.IsAnimated;
							if (!flag12)
							{
								this.Assets.Add(asset);
								bool flag13 = localAssetIds.Contains(asset.Id);
								if (flag13)
								{
									asset.IsLocal = Utils.AssetIsLocal(asset);
								}
								bool isOwned2 = isOwned;
								if (isOwned2)
								{
									asset.IsLocal = Utils.AssetIsLocal(asset);
									// An asset counted as local whose file is missing is marked
									// for update and no longer treated as local.
									bool flag14 = asset.IsLocal && !File.Exists(Utils.AssetFilePath(asset, null));
									if (flag14)
									{
										asset.NeedUpdate = true;
										asset.IsLocal = false;
									}
									// In anonymous mode, a paid owned asset that is not on disk is
									// shown as not owned.
									bool flag15 = anonymous && !asset.IsLocal && asset.Price > 0f;
									if (flag15)
									{
										asset.IsOwned = false;
									}
								}
								bool flag16 = !asset.IsLocal && Settings.GetBool("auto_download", false);
								if (flag16)
								{
									ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, false, null);
								}
								bool flag17 = asset.NeedUpdate && Settings.GetBool("auto_update", false);
								if (flag17)
								{
									ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, false, null);
								}
								bool isBundle2 = asset.IsBundle;
								if (isBundle2)
								{
									tmpBundleAssets.Add(asset);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Utils.Debug(string.Concat(new string[]
						{
							"unable to parse library item: ",
							ex.Message,
							" object: ",
							p.ToString()
						}));
					}
				}
				this.UpdateBundles(tmpBundleAssets);
				this.UpdateCurrencyAndDiscount();
			}
		}

		private void UpdateBundles(List<Asset> bundles)
		{
			bool flag = bundles.Count > 0;
			if (flag)
			{
				bool anonymous = Settings.GetBool("anonymous", false);
				foreach (Asset bundle in bundles)
				{
					bool flag2 = bundle.IsLocal && bundle.BundleIds != null;
					if (flag2)
					{
						long[] bundleIds = bundle.BundleIds;
						for (int i = 0; i < bundleIds.Length; i++)
						{
							long productId = bundleIds[i];
							// The match is on ParentId, not Id, so a bundle lists parent products, and it holds each
							// of their variations.
							Asset[] held = this.Assets.Where((Asset x) => x.ParentId == productId).ToArray();
							bool flag3 = held.Length > 0;
							if (flag3)
							{
								foreach (Asset a in held)
								{
									bool flag4 = !a.IsOwned;
									if (flag4)
									{
										a.IsBundleChild = true;
										a.IsOwned = true;
										a.Filename = Utils.GuessFilename(a);
									}
									a.IsLocal = Utils.AssetIsLocal(a);
									bool flag5 = anonymous && !a.IsLocal;
									if (flag5)
									{
										a.IsOwned = false;
									}
								}
							}
							else
							{
								Utils.Warning("The bundle contains unknown products. " + bundle.Filename);
							}
						}
					}
				}
			}
		}

		public void UpdateCurrencyAndDiscount()
		{
			string currency = Settings.GetString("currency", null);
			string discountData = Settings.GetString("discount", null);
			Asset.Currency = currency;
			try
			{
				List<float[]> discountTiers = new List<float[]>();
				List<long> excludedCategories = new List<long>();
				List<long> excludedTags = new List<long>();
				List<long> ecxludedProducts = new List<long>();
				JObject discount = JObject.Parse(discountData);
				bool flag = discount.ContainsKey("tiers");
				if (flag)
				{
					// Each tier must be an array of at least two numbers; anything else throws and
					// the rest is skipped.
					foreach (JArray jarray in discount["tiers"])
					{
						discountTiers.Add(new float[]
						{
							jarray[0].Value<float>(),
							jarray[1].Value<float>()
						});
					}
				}
				Asset.Discount = discountTiers;
				bool flag2 = discount.ContainsKey("excluded_categories");
				if (flag2)
				{
					foreach (JToken jtoken in (IEnumerable<JToken>)discount["excluded_categories"])
					{
						long i = jtoken.Value<long>();
						excludedCategories.Add(i);
					}
				}
				bool flag3 = discount.ContainsKey("excluded_tags");
				if (flag3)
				{
					foreach (JToken jtoken2 in (IEnumerable<JToken>)discount["excluded_tags"])
					{
						long j = jtoken2.Value<long>();
						excludedTags.Add(j);
					}
				}
				bool flag4 = discount.ContainsKey("excluded_products");
				if (flag4)
				{
					foreach (JToken jtoken3 in (IEnumerable<JToken>)discount["excluded_products"])
					{
						long k = jtoken3.Value<long>();
						ecxludedProducts.Add(k);
					}
				}
				foreach (Asset item in this.Assets)
				{
					item.allowQuantityDiscount = true;
					// The quantity discount is blocked if the id, parent id, original id, any
					// category or any tag appears in an exclusion list.
					bool flag5 = ecxludedProducts.Contains(item.Id) || ecxludedProducts.Contains(item.ParentId) || ecxludedProducts.Contains(item.OriId) || excludedCategories.Any((long e) => item.Categories.Any((Catag c) => c.Id == e)) || excludedTags.Any((long e) => item.Tags.Any((Catag t) => t.Id == e));
					if (flag5)
					{
						item.allowQuantityDiscount = false;
					}
				}
			}
			catch (Exception ex)
			{
				Utils.Warning("unable to parse discount tiers. " + ex.ToString());
			}
		}

		public async Task<bool> LoadCacheAsync(bool force = false)
		{
			bool ret = true;
			bool flag;
			try
			{
				// The non-short-circuit | still means the file is reread only when nothing is
				// loaded or force is set. A read or parse failure falls back to downloading from
				// the server.
				flag = (this.m_globalLibrary == null | force);
				if (flag)
				{
					this.m_globalLibrary = JArray.Parse(File.ReadAllText(this.LibraryPath));
				}
			}
			catch (Exception)
			{
				// Results are combined with &=, so one failure makes the result false while the
				// remaining sources are still tried.
				ret &= await this.GetLibraryAsync();
			}
			try
			{
				flag = (this.m_userLibrary == null | force);
				if (flag)
				{
					this.m_userLibrary = JArray.Parse(File.ReadAllText(this.UserLibraryPath));
				}
			}
			catch (Exception)
			{
				ret &= await this.GetUserLibraryAsync();
			}
			try
			{
				flag = (this.m_catags == null | force);
				if (flag)
				{
					this.m_catags = JObject.Parse(File.ReadAllText(this.CatagsPath));
				}
			}
			catch (Exception)
			{
				ret &= await this.GetCatagsAsync();
			}
			return ret;
		}

		public async Task<bool> UpdateDataAsync(bool force = false, bool skipLibrary = false, bool forceUserLibrary = false)
		{
			bool ret = true;
			if (forceUserLibrary)
			{
				ret &= await this.GetUserLibraryAsync();
			}
			long now = DateTime.Now.Ticks / 10000000L;
			long timestamp = Settings.GetLong("lastupdate", 0L);
			// Times are in whole seconds, taken from local-time ticks divided by 10,000,000. 43200
			// seconds is 12 hours, so a last update 50,000 seconds ago triggers a full refresh,
			// and one 3,600 seconds ago only reloads the cache files.
			bool flag = force || now - timestamp > 43200L;
			if (flag)
			{
				// skipLibrary is honoured only when a library is already in memory.
				bool flag2 = !skipLibrary || this.m_globalLibrary == null;
				if (flag2)
				{
					ret &= await this.GetLibraryAsync();
				}
				ret &= await this.GetCatagsAsync();
				flag2 = Settings.GetBool("anonymous", false);
				if (flag2)
				{
					try
					{
						this.m_userLibrary = JArray.Parse(File.ReadAllText(this.UserLibraryPath));
					}
					catch (Exception)
					{
						ret &= await this.GetUserLibraryAsync();
					}
				}
				else
				{
					// When forceUserLibrary is set, the user library was already fetched at the
					// start, so it is not fetched twice.
					flag2 = !forceUserLibrary;
					if (flag2)
					{
						ret &= await this.GetUserLibraryAsync();
					}
				}
				Settings.Set("lastupdate", now);
				Settings.Save();
			}
			else
			{
				ret &= await this.LoadCacheAsync(force);
			}
			flag = ret;
			if (flag)
			{
				// Order matters. UpdateAssets needs the library index through GetProductById and
				// the Categories dictionary from BuildCatagIndex.
				this.BuildLibraryIndex();
				this.BuildCatagIndex();
				this.UpdateAssets();
			}
			flag = !this.m_accessToken.isValid();
			if (flag)
			{
				await this.LoginAsync(false);
			}
			// This runs even when loading failed, and then applies to whatever Assets were built
			// earlier.
			this.UpdateCurrencyAndDiscount();
			return ret;
		}

		public void Logout()
		{
			WooCommerceProvider.m_http = this.InitHttpClient(WooCommerceProvider.m_http, true);
			this.m_accessToken = new AccessToken(null, 0);
		}

		public async Task<bool> OpenUrl(string page, bool needLogin = true)
		{
			bool ret = false;
			bool flag = !needLogin;
			if (!flag)
			{
				flag = await this.LoginAsync(false);
			}
			bool flag2 = flag;
			if (flag2)
			{
				ret = true;
				// The access token is placed in the url path; "none" is sent when no login is
				// required.
				string url = needLogin ? this.m_accessToken.ToString() : "none";
				Process.Start(this.m_baseUrl + "login/" + page + "/" + url);
			}
			return ret;
		}

		public async Task<string> GetCartUrlAsync()
		{
			bool flag = await this.LoginAsync(false);
			string result;
			if (flag)
			{
				result = this.m_baseUrl + "login/cart/" + this.m_accessToken.ToString();
			}
			else
			{
				result = null;
			}
			return result;
		}

		public async Task<string> GetCheckoutUrlAsync()
		{
			bool flag = await this.LoginAsync(false);
			string result;
			if (flag)
			{
				result = this.m_baseUrl + "login/checkout/" + this.m_accessToken.ToString();
			}
			else
			{
				result = null;
			}
			return result;
		}

		public async Task<HttpClient> StartSession(HttpClient client)
		{
			bool flag = client == null;
			if (flag)
			{
				client = this.InitHttpClient(null, true);
			}
			bool flag2 = await this.LoginAsync(false);
			if (flag2)
			{
				JObject session2 = null;
				try
				{
					Params p = new Params(this.m_accessToken);
					session2 = JObject.Parse(await client.GetStringAsync(this.m_baseUrl + "login" + p.Get()));
					// A session counts as started only when the server answers login: true.
					// Otherwise null is returned.
					flag2 = !session2["login"].Value<bool>();
					if (flag2)
					{
						Utils.Error("unable to start wordpress session.");
						client = null;
					}
				}
				catch (Exception ex)
				{
					this.LogWordpressError("login", session2, ex);
					client = null;
				}
			}
			return client;
		}

		public async Task<CookieContainer> GetSessionCookieContainer()
		{
			CookieContainer ret = null;
			bool flag = this.m_cc != null;
			if (flag)
			{
				// Returns null when no cookie container exists yet or when login fails.
				flag = await this.LoginAsync(false);
			}
			bool flag2 = flag;
			if (flag2)
			{
				ret = this.m_cc;
			}
			return ret;
		}

		public async Task<bool> IncrementDownloadCounter(Asset asset)
		{
			// The counter is keyed on OriId, not on the variation id.
			return await this.IncrementDownloadCounter(asset.OriId);
		}

		public async Task<bool> IncrementDownloadCounter(long id)
		{
			bool ret = false;
			bool flag = await this.LoginAsync(false);
			if (flag)
			{
				Params p = new Params(this.m_accessToken);
				JObject response = await this.HttpGet("download/" + id.ToString(), p, null);
				try
				{
					bool flag2 = response != null && response["code"].ToString().Equals("success");
					if (flag2)
					{
						ret = true;
					}
					else
					{
						throw new ArgumentException("HttpGet response invalid.");
					}
				}
				catch (Exception ex)
				{
					this.LogWordpressError("download", response, ex);
				}
			}
			return ret;
		}

		public async Task<bool> GetAppInfoAsync()
		{
			bool ret = true;
			Utils.Debug("begin GetAppInfoAsync");
			JObject info = await this.HttpGet("info", null, null);
			try
			{
				string expiryDate = "";
				try
				{
					// expiry_date is either an array of [version code, date] pairs or a plain
					// string. It becomes empty when neither form matches.
					foreach (JArray jarray in info["expiry_date"])
					{
						bool flag = Config.VERSION_CODE == jarray[0].Value<int>();
						if (flag)
						{
							expiryDate = jarray[1].Value<string>();
							break;
						}
					}
				}
				catch (Exception)
				{
					try
					{
						expiryDate = info["expiry_date"].Value<string>();
					}
					catch (Exception)
					{
						expiryDate = "";
					}
				}
				Settings.Set("version_code", (long)info["version_code"].Value<int>());
				Settings.Set("min_version", (long)info["min_version"].Value<int>());
				Settings.Set("expiry_date", expiryDate);
				Settings.Set("version_name", info["version_name"].Value<string>());
				Settings.Set("download_url", info["download_url"].Value<string>());
				Settings.Set("changelog_url", info["changelog_url"].Value<string>());
				Settings.Set("discount", info["discount"].ToString(Formatting.None, new JsonConverter[0]));
				Settings.Save();
			}
			catch (Exception ex)
			{
				ret = false;
				this.LogWordpressError("info", info, ex);
			}
			Utils.Debug("end GetAppInfoAsync");
			return ret;
		}

		public async Task<JArray> GetMessageAsync()
		{
			JArray ret = null;
			Utils.Debug("begin GetMessageAsync");
			JObject response = await this.HttpGet("messages", null, null);
			try
			{
				// A null response throws here and is logged, returning null.
				bool flag = response.ContainsKey("messages");
				if (flag)
				{
					ret = (JArray)response["messages"];
				}
			}
			catch (Exception ex)
			{
				ret = null;
				this.LogWordpressError("message", response, ex);
			}
			Utils.Debug("end GetMessageAsync");
			return ret;
		}
	}
}
