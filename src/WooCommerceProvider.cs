/*
 * Logs in to a WordPress/WooCommerce REST service under a base URL, downloads three JSON documents
 * (the global product library, the user's library, and categories with tags) into files in the
 * data folder, and turns them into Asset objects for the UI. UpdateDataAsync either downloads
 * fresh copies or rereads the cached files through LoadCacheAsync. It must then run
 * BuildLibraryIndex and BuildCatagIndex before UpdateAssets, because building assets looks up
 * parent products and categories in those indexes; UpdateBundles and UpdateCurrencyAndDiscount
 * finish the pass. One static HttpClient and its cookie container are shared by all instances, and
 * the access token from LoginAsync goes into later requests through Params and URLs. Most network
 * methods log failures and return false or null instead of throwing.
 */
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

		/// <summary>
		/// Shared by every instance; the constructor and Logout replace it through InitHttpClient,
		/// which cancels pending requests on the previous client.
		/// </summary>
		private static HttpClient m_http;

		/// <summary>
		/// Replaced on each login attempt and reset by Logout; later requests carry it through
		/// Params or embed it in URLs.
		/// </summary>
		private AccessToken m_accessToken;

		/// <summary>
		/// Product objects parsed from global.dat; BuildLibraryIndex and UpdateAssets iterate it.
		/// </summary>
		private JArray m_globalLibrary;

		/// <summary>
		/// Maps each product "id" to its JSON object; GetProductById reads it to find parent
		/// products.
		/// </summary>
		private Dictionary<long, JObject> m_libraryIndex;

		/// <summary>
		/// Entries read here are id, ori_id, link, purchase_time and optional filename and
		/// bundle_ids; UpdateAssets matches them to library products by id.
		/// </summary>
		private JArray m_userLibrary;

		/// <summary>
		/// Holds "categories" and "tags" arrays that BuildCatagIndex turns into the Categories and
		/// Tags dictionaries.
		/// </summary>
		private JObject m_catags;

		/// <summary>
		/// Cookie container of the last client built with saveCookies set;
		/// GetSessionCookieContainer hands it out. StartSession with a null client builds a new
		/// client and so replaces this container.
		/// </summary>
		private CookieContainer m_cc;

		/// <summary>
		/// Each of the three paths is recomputed on every access from the data_path setting, so
		/// changing that setting redirects later reads and downloads.
		/// </summary>
		public string UserLibraryPath
		{
			get
			{
				return Path.Combine(Settings.GetString("data_path", Utils.DefaultDataPath), "user.dat");
			}
		}

		public string LibraryPath
		{
			get
			{
				return Path.Combine(Settings.GetString("data_path", Utils.DefaultDataPath), "global.dat");
			}
		}

		public string CatagsPath
		{
			get
			{
				return Path.Combine(Settings.GetString("data_path", Utils.DefaultDataPath), "catags.dat");
			}
		}

		/// <summary>
		/// UpdateAssets clears and refills this collection on every pass.
		/// </summary>
		public ObservableCollection<Asset> Assets
		{
			get;
			private set;
		}

		/// <summary>
		/// Keyed by cat_ID and filled by BuildCatagIndex; asset building and GetCategoryList look
		/// up category ids here.
		/// </summary>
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
			// This setting is process-wide, so it affects every connection made through
			// ServicePointManager in the application, not only this provider's.
			ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
			this.m_baseUrl = url;
			this.m_dlm = dlm;
			this.m_accessToken = new AccessToken(null, 0);
			this.Assets = new ObservableCollection<Asset>();
			// Because the client is static, constructing a second provider cancels requests still
			// pending on the first provider's client.
			WooCommerceProvider.m_http = this.InitHttpClient(WooCommerceProvider.m_http, true);
			// Runs last, so the download manager receives a provider whose client, token and asset
			// collection already exist.
			this.m_dlm.SetWooCommerceProvider(this);
		}

		/// <summary>
		/// Each call builds a new handler with a fresh cookie container, so cookies from an earlier
		/// session do not carry over. The timeout is read in seconds from request_timeout,
		/// defaulting to 20. The referrer is the base URL.
		/// </summary>
		private HttpClient InitHttpClient(HttpClient client = null, bool saveCookies = true)
		{
			if (client != null)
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
			if (saveCookies)
			{
				this.m_cc = cookieContainer;
			}
			return client;
		}

		/// <summary>
		/// Writes a single error line shaped "[method][code][status]text". With a WordPress-style
		/// error such as {"code":"rest_forbidden","message":"No","data":{"status":403}} the line is
		/// "[library][rest_forbidden][403]No"; status is read from the top level first, otherwise
		/// from data.status.
		/// </summary>
		private void LogWordpressError(string method, JObject error, Exception e = null)
		{
			string code = "rest_fatal_error";
			int status = 500;
			string text = "No response from server";
			if (error != null)
			{
				try
				{
					code = error["code"].Value<string>();
					text = error["message"].Value<string>();
					status = (error.ContainsKey("status") ? error["status"].Value<int>() : error["data"]["status"].Value<int>());
					if (e != null)
					{
						text = text + " (" + e.ToString() + ")";
					}
				}
				catch (Exception)
				{
					try
					{
						text = error.ToString();
						code = "rest_unknown_error";
						status = 500;
					}
					catch (Exception)
					{
					}
				}
			}
			else
			{
				// With neither an error object nor an exception, the defaults rest_fatal_error,
				// 500 and the no-response text are logged.
				if (e != null)
				{
					code = e.GetType().ToString();
					text = e.Message;
				}
			}
			Utils.Error("[" + method + "][" + code + "][" + status + "]" + text);
		}

		/// <summary>
		/// Appends the query string from Params.Get to the endpoint. Without fpath the response
		/// body is parsed as JSON and returned. With fpath the body is streamed into that file,
		/// overwriting it, and a synthetic object with code "success" is returned; callers check
		/// that code and then parse the file themselves. Network errors, non-success HTTP statuses
		/// (GetStringAsync and GetStreamAsync throw on them) and parse errors are logged and give
		/// null.
		/// </summary>
		private async Task<JObject> HttpGet(string api, Params p = null, string fpath = null)
		{
			JObject ret = null;
			if (p != null)
			{
				api += p.Get();
			}
			try
			{
				if (fpath == null)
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

		/// <summary>
		/// Sends the form body from Params.Post. PostAsync does not throw on error statuses, so a
		/// JSON error body from the server is returned to the caller like a normal response. Only
		/// transport failures or a non-JSON body give null.
		/// </summary>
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

		/// <summary>
		/// Posts the credentials to logintoken and builds the token from the "token" and "time"
		/// fields. Returns true only if the token is valid and the following user_info request also
		/// succeeds. A successful login switches off anonymous mode. Null arguments return false
		/// without any request.
		/// </summary>
		public async Task<bool> LoginAsync(string user, string pass)
		{
			bool ret = false;
			if (user != null && pass != null)
			{
				Params p = new Params();
				p["username"] = user;
				p["password"] = pass;
				JObject response = await HttpPost("logintoken", p);
				try
				{
					this.m_accessToken = new AccessToken(response["token"].Value<string>(), response["time"].Value<int>());
					ret = this.m_accessToken.isValid();
					if (ret && Settings.GetBool("anonymous", false))
					{
						Settings.Set("anonymous", false);
						Settings.Save();
					}
				}
				catch (Exception)
				{
					// A response with code "error" clears the stored password. Settings.Save is
					// not called here, so the change persists only if something else saves later.
					if (response != null && response.ContainsKey("code") && response["code"].Value<string>() == "error")
					{
						Settings.Set("password", null);
					}
					this.LogWordpressError("logintoken", response, null);
				}
				if (ret)
				{
					ret = await this.GetUserInfoAsync();
					Utils.Debug("AccessToken received");
				}
			}
			return ret;
		}

		/// <summary>
		/// Logs in again only when forced or when the current token is not valid. Otherwise it
		/// returns true without a request. Credentials come from settings, with the password passed
		/// through Utils.Decrypt.
		/// </summary>
		private async Task<bool> LoginAsync(bool force = false)
		{
			bool ret = true;
			if (force || this.m_accessToken == null || !this.m_accessToken.isValid())
			{
				ret = await this.LoginAsync(Settings.GetString("username", null), Utils.Decrypt(Settings.GetString("password", null)));
			}
			return ret;
		}

		/// <summary>
		/// In anonymous mode no login is attempted. Otherwise a failed login returns false without
		/// logging. The library is downloaded to global.dat and then reparsed from that file.
		/// </summary>
		private async Task<bool> GetLibraryAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetLibraryAsync");
			bool allowed = Settings.GetBool("anonymous", false);
			if (!allowed)
			{
				allowed = await this.LoginAsync(false);
			}
			if (allowed)
			{
				JObject response = await this.HttpGet("library", null, this.LibraryPath);
				try
				{
					if (response != null && response["code"].ToString().Equals("success"))
					{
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
					this.LogWordpressError("library", response, ex);
				}
			}
			return ret;
		}

		/// <summary>
		/// The login result is ignored here: the request is sent with whatever token is current,
		/// and the server's answer decides the outcome.
		/// </summary>
		private async Task<bool> GetUserLibraryAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetUserLibraryAsync");
			await this.LoginAsync(false);
			Params p = new Params(this.m_accessToken);
			JObject response = await this.HttpGet("user_library", p, this.UserLibraryPath);
			try
			{
				if (response != null && response["code"].ToString().Equals("success"))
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
				this.LogWordpressError("user_library", response, ex);
			}
			return ret;
		}

		/// <summary>
		/// Same flow as GetLibraryAsync, but the result is a JSON object written to catags.dat.
		/// </summary>
		private async Task<bool> GetCatagsAsync()
		{
			bool ret = false;
			Utils.Debug("begin GetCatagsAsync");
			bool allowed = Settings.GetBool("anonymous", false);
			if (!allowed)
			{
				allowed = await this.LoginAsync(false);
			}
			if (allowed)
			{
				JObject response = await this.HttpGet("catags", null, this.CatagsPath);
				try
				{
					if (response != null && response["code"].ToString().Equals("success"))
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
					this.LogWordpressError("catags", response, ex);
				}
			}
			return ret;
		}

		/// <summary>
		/// Stores the profile fields in settings. Discount is stored as compact JSON text, which
		/// UpdateCurrencyAndDiscount parses later. A null response or any missing field makes the
		/// method return false; fields already set before the failure stay set but are not saved.
		/// </summary>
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
				Settings.Set("discount", userInfo["discount"].ToString(Formatting.None));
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

		/// <summary>
		/// Requires a working session on the shared client. Ids of assets not yet owned are posted
		/// in batches, and a batch is closed once it exceeds 7 ids, so 20 unowned assets go out as
		/// 8, 8 and 4. An empty input posts nothing and returns false. Input in which every asset
		/// is owned still posts one empty batch.
		/// </summary>
		public async Task<bool> CheckoutCart(IEnumerable<Asset> assets)
		{
			bool ret = false;
			if (await this.StartSession(WooCommerceProvider.m_http) != null)
			{
				List<long> batch = null;
				List<List<long>> ids = new List<List<long>>();
				foreach (Asset a in assets)
				{
					if (batch == null)
					{
						batch = new List<long>();
					}
					if (!a.IsOwned)
					{
						batch.Add(a.Id);
					}
					if (batch.Count > 7)
					{
						ids.Add(batch);
						batch = null;
					}
				}
				if (batch != null)
				{
					ids.Add(batch);
				}
				bool isFirst = true;
				foreach (List<long> list in ids)
				{
					JArray json = JArray.FromObject(list);
					Params p = new Params();
					// The first POST carries method "add" and every later one carries "addnext".
					p["method"] = (isFirst ? "add" : "addnext");
					// JArray.ToString produces indented, multi-line text. Every line break is
					// turned into a space so the ids travel as a single line.
					p["data"] = json.ToString().Replace("\n\r", " ").Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ");
					JObject response = await this.HttpPost("cart", p);
					// A response counts as successful only if it has a "cart" key. The first
					// failure stops the loop, and batches already posted are not withdrawn.
					ret = (response != null && response["cart"] != null);
					isFirst = false;
					if (!ret)
					{
						this.LogWordpressError("cart", response, null);
						break;
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Collects the product's "images" values and sorts them, so the first entry (used as
		/// Image) does not depend on server order. With no images, the list is inherited from the
		/// parent product. The parent is looked up by the product's "parent" id when it is not
		/// passed in. The chain stops when an id is not in the index, for example 0. A missing
		/// images key is logged and gives an empty list.
		/// </summary>
		private List<string> GetImageUrlList(JObject product, JObject parent = null)
		{
			List<string> ret = new List<string>();
			try
			{
				foreach (JValue i in product["images"])
				{
					ret.Add(i.Value<string>());
				}
				if (ret.Count == 0)
				{
					if (parent == null)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					if (parent != null)
					{
						ret = this.GetImageUrlList(parent, null);
					}
				}
				else
				{
					ret.Sort();
				}
			}
			catch (Exception ex)
			{
				Utils.Error("unable to parse library item: " + ex.Message + " object: " + product.ToString());
			}
			return ret;
		}

		/// <summary>
		/// A videolink shorter than 3 characters counts as absent and is taken from the parent
		/// instead. When no parent is found, such a short non-empty value is kept, since the last
		/// check only turns empty strings into null.
		/// </summary>
		private string GetVideoUrl(JObject product, JObject parent = null)
		{
			string ret = null;
			try
			{
				if (product.ContainsKey("videolink"))
				{
					ret = product["videolink"].Value<string>();
				}
				if (ret == null || ret.Length < 3)
				{
					if (parent == null)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					if (parent != null)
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
			if (ret == null || ret.Length <= 0)
			{
				ret = null;
			}
			return ret;
		}

		/// <summary>
		/// Category ids missing from Categories are skipped, so BuildCatagIndex must have run
		/// first. If none match, the parent's categories are used, resolved the same way as images.
		/// </summary>
		private HashSet<Catag> GetCategoryList(JObject product, JObject parent = null)
		{
			HashSet<Catag> ret = new HashSet<Catag>();
			try
			{
				foreach (JValue j in product["cats"])
				{
					Catag c = null;
					if (this.Categories.TryGetValue(j.Value<long>(), out c))
					{
						ret.Add(c);
					}
				}
				if (ret.Count == 0)
				{
					if (parent == null)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					if (parent != null)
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

		/// <summary>
		/// Same rules as GetCategoryList, applied to "tags" and the Tags dictionary.
		/// </summary>
		private HashSet<Catag> GetTagList(JObject product, JObject parent = null)
		{
			HashSet<Catag> ret = new HashSet<Catag>();
			try
			{
				foreach (JValue j in product["tags"])
				{
					Catag t = null;
					if (this.Tags.TryGetValue(j.Value<long>(), out t))
					{
						ret.Add(t);
					}
				}
				if (ret.Count == 0)
				{
					if (parent == null)
					{
						parent = this.GetProductById(product["parent"].Value<long>());
					}
					if (parent != null)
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

		/// <summary>
		/// Returns null when the id is absent, and also when the index has not been built yet; the
		/// resulting exception is swallowed.
		/// </summary>
		private JObject GetProductById(long id)
		{
			JObject ret = null;
			try
			{
				if (this.m_libraryIndex.ContainsKey(id))
				{
					ret = this.m_libraryIndex[id];
				}
			}
			catch (Exception)
			{
			}
			return ret;
		}

		/// <summary>
		/// Entries without a usable "id" are skipped. For duplicate ids the first entry wins,
		/// because Dictionary.Add throws on the second and the exception is swallowed.
		/// </summary>
		private void BuildLibraryIndex()
		{
			if (this.m_libraryIndex == null)
			{
				this.m_libraryIndex = new Dictionary<long, JObject>();
			}
			else
			{
				this.m_libraryIndex.Clear();
			}
			foreach (JObject j in this.m_globalLibrary)
			{
				try
				{
					this.m_libraryIndex.Add(j["id"].Value<long>(), j);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Both arrays use the keys cat_ID, parent and name, and parent 0 marks a root. Parents are
		/// linked only after every entry is added, so the order in the JSON does not matter. A
		/// duplicate cat_ID, or a parent id not in the same array, throws out of this method
		/// uncaught.
		/// </summary>
		private void BuildCatagIndex()
		{
			if (this.Categories == null)
			{
				this.Categories = new Dictionary<long, Catag>();
			}
			else
			{
				this.Categories.Clear();
			}
			foreach (JObject j in this.m_catags["categories"].Value<JArray>())
			{
				Catag c = new Catag
				{
					Id = j["cat_ID"].Value<long>(),
					ParentId = j["parent"].Value<long>(),
					Name = j["name"].Value<string>()
				};
				this.Categories.Add(c.Id, c);
			}
			foreach (KeyValuePair<long, Catag> keyValuePair in this.Categories)
			{
				if (keyValuePair.Value.ParentId != 0L)
				{
					keyValuePair.Value.Parent = this.Categories[keyValuePair.Value.ParentId];
				}
			}
			if (this.Tags == null)
			{
				this.Tags = new Dictionary<long, Catag>();
			}
			else
			{
				this.Tags.Clear();
			}
			foreach (JObject j in this.m_catags["tags"].Value<JArray>())
			{
				Catag t = new Catag
				{
					Id = j["cat_ID"].Value<long>(),
					ParentId = j["parent"].Value<long>(),
					Name = j["name"].Value<string>()
				};
				this.Tags.Add(t.Id, t);
			}
			foreach (KeyValuePair<long, Catag> keyValuePair in this.Tags)
			{
				if (keyValuePair.Value.ParentId != 0L)
				{
					keyValuePair.Value.Parent = this.Tags[keyValuePair.Value.ParentId];
				}
			}
		}

		/// <summary>
		/// Does nothing but log unless both the library and the catags have been loaded. Builds one
		/// Asset per library product that has a nonzero parent, merges in ownership data from the
		/// user library, and keeps only posed, rigged or animated assets. Bundles are then resolved
		/// and discount flags reset.
		/// </summary>
		public void UpdateAssets()
		{
			if (this.m_globalLibrary == null || this.m_catags == null)
			{
				Utils.Debug("unable to update asset-data.");
			}
			else
			{
				bool anonymous = Settings.GetBool("anonymous", false);
				List<long> localAssetIds = new List<long>();
				// A folder named like "...\rp_cube_1234" records 1234 as a local asset id; the
				// number after the last underscore is used. A non-numeric tail throws and that
				// folder is skipped.
				foreach (string path in Directory.GetDirectories(Settings.GetString("data_path", null)))
				{
					try
					{
						if (path.Split('\\').Last().StartsWith("rp_"))
						{
							localAssetIds.Add(long.Parse(path.Split('_').Last()));
						}
					}
					catch (Exception)
					{
					}
				}
				List<Asset> tmpBundleAssets = new List<Asset>();
				this.Assets.Clear();
				// Unix seconds, compared with sale_price_dates_to below.
				long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				foreach (JObject p in this.m_globalLibrary)
				{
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
						// Only products with a nonzero parent become assets. Top-level products
						// serve only as sources for titles, images, video, categories and tags.
						if (parentProductId != 0L)
						{
							if (this.m_userLibrary != null)
							{
								// The whole user library is scanned for every product without
								// stopping at a match, so a later duplicate entry overrides an
								// earlier one.
								foreach (JObject l in this.m_userLibrary)
								{
									try
									{
										if (productId == l["id"].Value<long>())
										{
											isOwned = true;
											oriProductId = l["ori_id"].Value<long>();
											filename = (l.ContainsKey("filename") ? l["filename"].Value<string>() : null);
											productUrl = l["link"].Value<string>();
											purchaseTime = l["purchase_time"].Value<long>();
											if (l.ContainsKey("bundle_ids"))
											{
												string sIds = l["bundle_ids"].Value<string>();
												if (sIds != null && sIds.Length > 0)
												{
													// "12,34" becomes [12, 34]. A non-numeric part
													// throws into the inner catch, which leaves the
													// fields already assigned from that entry.
													bundleIds = Array.ConvertAll(sIds.Split(','), long.Parse);
													if (bundleIds.Length != 0)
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
							// -1 means there is no sale price. TryParse overwrites saleDate even
							// when it fails. With no parsable end time the sale price always
							// applies; with one, it applies only while the end is in the future.
							// Example: now 1000 and an end of "900" gives -1, while "2000" reads
							// sale_price.
							float salePrice = -1f;
							long saleDate = now - 1L;
							bool result = false;
							if (p.ContainsKey("sale_price_dates_to"))
							{
								result = long.TryParse(p["sale_price_dates_to"].Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out saleDate);
							}
							if (!result || saleDate > now)
							{
								if (!float.TryParse(p["sale_price"].Value<string>(), NumberStyles.Any, CultureInfo.InvariantCulture, out salePrice))
								{
									salePrice = -1f;
								}
							}
							JObject parentProduct = this.GetProductById(parentProductId);
							string productTitle = (parentProduct != null) ? parentProduct["title"].Value<string>() : p["title"].Value<string>();
							List<string> imageUrlList = this.GetImageUrlList(p, parentProduct);
							HashSet<Catag> categories = this.GetCategoryList(p, parentProduct);
							HashSet<Catag> tags = this.GetTagList(p, parentProduct);
							// If a cat_id_* setting names an id missing from Categories, the
							// indexer throws and the catch below skips this product. Membership in
							// category id 9 also marks the asset as a bundle.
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
								Image = imageUrlList.FirstOrDefault(),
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
							// Assets in none of the three categories are dropped here, after the
							// Asset object has been built.
							if (asset.IsPosed || asset.IsRigged || asset.IsAnimated)
							{
								this.Assets.Add(asset);
								// Local presence is checked only when an rp_ folder with this id
								// exists or when the asset is owned.
								if (localAssetIds.Contains(asset.Id))
								{
									asset.IsLocal = Utils.AssetIsLocal(asset);
								}
								if (isOwned)
								{
									asset.IsLocal = Utils.AssetIsLocal(asset);
									// A folder that is present but missing its asset file marks
									// the asset for update and as not local.
									if (asset.IsLocal && !File.Exists(Utils.AssetFilePath(asset, null)))
									{
										asset.NeedUpdate = true;
										asset.IsLocal = false;
									}
									// In anonymous mode, a paid asset that is owned but not on
									// disk is shown as not owned.
									if (anonymous && !asset.IsLocal && asset.Price > 0f)
									{
										asset.IsOwned = false;
									}
								}
								// NeedUpdate is set only together with IsLocal false, so with both
								// auto_download and auto_update on, a flagged asset reaches both
								// DownloadAsset calls. auto_download also applies to assets that
								// are not owned.
								if (!asset.IsLocal && Settings.GetBool("auto_download", false))
								{
									ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, false, null);
								}
								if (asset.NeedUpdate && Settings.GetBool("auto_update", false))
								{
									ApplicationManager.MaxSceneDownloader.DownloadAsset(asset, false, null);
								}
								if (asset.IsBundle)
								{
									tmpBundleAssets.Add(asset);
								}
							}
						}
					}
					catch (Exception ex)
					{
						Utils.Debug("unable to parse library item: " + ex.Message + " object: " + p.ToString());
					}
				}
				// Bundles are resolved only after every asset exists, so their children can be
				// found in Assets.
				this.UpdateBundles(tmpBundleAssets);
				this.UpdateCurrencyAndDiscount();
			}
		}

		/// <summary>
		/// Only bundles that are local and list bundle_ids grant ownership. Children not already
		/// owned are marked as bundle children, set to owned, and given a guessed filename. In
		/// anonymous mode, children not on disk are shown as not owned.
		/// </summary>
		private void UpdateBundles(List<Asset> bundles)
		{
			if (bundles.Count > 0)
			{
				bool anonymous = Settings.GetBool("anonymous", false);
				foreach (Asset bundle in bundles)
				{
					if (bundle.IsLocal && bundle.BundleIds != null)
					{
						foreach (long productId in bundle.BundleIds)
						{
							// The match is on ParentId, not Id, so a bundle lists parent products, and it holds each
							// of their variations.
							Asset[] held = this.Assets.Where((Asset x) => x.ParentId == productId).ToArray();
							if (held.Length > 0)
							{
								foreach (Asset a in held)
								{
									if (!a.IsOwned)
									{
										a.IsBundleChild = true;
										a.IsOwned = true;
										a.Filename = Utils.GuessFilename(a);
									}
									a.IsLocal = Utils.AssetIsLocal(a);
									if (anonymous && !a.IsLocal)
									{
										a.IsOwned = false;
									}
								}
							}
							else
							{
								// Warns once for each listed id that matches no asset's ParentId;
								// the remaining ids are still processed.
								Utils.Warning("The bundle contains unknown products. " + bundle.Filename);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the currency first, so it applies even when the discount data fails to parse. The
		/// discount JSON may hold "tiers" as pairs of numbers and lists of excluded category, tag
		/// and product ids. Example: tiers [[3,5],[10,10]] become two float arrays, and elements
		/// after the second in each pair are ignored.
		/// </summary>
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
				List<long> excludedProducts = new List<long>();
				// A null or invalid discount string throws here into the warning below.
				// Asset.Discount and every asset's allowQuantityDiscount flag then keep their
				// previous values.
				JObject discount = JObject.Parse(discountData);
				if (discount.ContainsKey("tiers"))
				{
					foreach (JArray jarray in discount["tiers"])
					{
						discountTiers.Add(new float[]
						{
							jarray[0].Value<float>(),
							jarray[1].Value<float>()
						});
					}
				}
				// Assigned before the exclusion lists are parsed, so an error in those lists
				// leaves the new tiers with the old per-asset flags.
				Asset.Discount = discountTiers;
				if (discount.ContainsKey("excluded_categories"))
				{
					foreach (JToken id in discount["excluded_categories"])
					{
						excludedCategories.Add(id.Value<long>());
					}
				}
				if (discount.ContainsKey("excluded_tags"))
				{
					foreach (JToken id in discount["excluded_tags"])
					{
						excludedTags.Add(id.Value<long>());
					}
				}
				if (discount.ContainsKey("excluded_products"))
				{
					foreach (JToken id in discount["excluded_products"])
					{
						excludedProducts.Add(id.Value<long>());
					}
				}
				foreach (Asset item in this.Assets)
				{
					item.allowQuantityDiscount = true;
					// An asset is excluded if its own id, parent id or original id is listed, or
					// if any directly assigned category or tag id matches. Parent categories
					// reached through Catag.Parent are not checked.
					if (excludedProducts.Contains(item.Id) || excludedProducts.Contains(item.ParentId) || excludedProducts.Contains(item.OriId) || excludedCategories.Any((long e) => item.Categories.Any((Catag c) => c.Id == e)) || excludedTags.Any((long e) => item.Tags.Any((Catag t) => t.Id == e)))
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
			try
			{
				// The file is reread only when nothing is loaded or force is set. A read or parse
				// failure falls back to downloading from the server.
				if (this.m_globalLibrary == null || force)
				{
					this.m_globalLibrary = JArray.Parse(File.ReadAllText(this.LibraryPath));
				}
			}
			catch (Exception)
			{
				// ret changes only through these server fallbacks; a successful file read leaves
				// it true. Each of the three sources is handled independently.
				ret &= await this.GetLibraryAsync();
			}
			try
			{
				if (this.m_userLibrary == null || force)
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
				if (this.m_catags == null || force)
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

		/// <summary>
		/// Downloads fresh data when forced or when more than 43200 seconds (12 hours) have passed
		/// since lastupdate; otherwise it uses the cache. The timestamp counts seconds from the
		/// DateTime epoch in local time, not Unix time, and is compared only with its own stored
		/// value. "ret &amp;= await" still runs every step after a failure, because &amp; does not
		/// short-circuit.
		/// </summary>
		public async Task<bool> UpdateDataAsync(bool force = false, bool skipLibrary = false, bool forceUserLibrary = false)
		{
			bool ret = true;
			// When the user library is fetched here, the non-anonymous branch below skips a second
			// fetch.
			if (forceUserLibrary)
			{
				ret &= await this.GetUserLibraryAsync();
			}
			long now = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
			long timestamp = Settings.GetLong("lastupdate", 0L);
			if (force || now - timestamp > 43200L)
			{
				// skipLibrary is honoured only when a library is already in memory.
				if (!skipLibrary || this.m_globalLibrary == null)
				{
					ret &= await this.GetLibraryAsync();
				}
				ret &= await this.GetCatagsAsync();
				// In anonymous mode the user library comes from its file, and the server is asked
				// only when that read fails.
				if (Settings.GetBool("anonymous", false))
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
					if (!forceUserLibrary)
					{
						ret &= await this.GetUserLibraryAsync();
					}
				}
				// The timestamp is stored even when some downloads failed, so the next refresh
				// waits out the full interval.
				Settings.Set("lastupdate", now);
				Settings.Save();
			}
			else
			{
				ret &= await this.LoadCacheAsync(force);
			}
			// Indexes and assets are rebuilt only when every step succeeded, so a partial failure
			// keeps the previous Assets.
			if (ret)
			{
				this.BuildLibraryIndex();
				this.BuildCatagIndex();
				this.UpdateAssets();
			}
			// The login result is ignored. The discount pass runs again so currency and discount
			// settings apply even when assets were not rebuilt.
			if (!this.m_accessToken.isValid())
			{
				await this.LoginAsync(false);
			}
			this.UpdateCurrencyAndDiscount();
			return ret;
		}

		/// <summary>
		/// Discards pending requests and cookies by building a new shared client, and resets the
		/// token. Stored credentials and profile settings are left as they are.
		/// </summary>
		public void Logout()
		{
			WooCommerceProvider.m_http = this.InitHttpClient(WooCommerceProvider.m_http, true);
			this.m_accessToken = new AccessToken(null, 0);
		}

		/// <summary>
		/// Passes base + "login/" + page + "/" + token (or "none" when no login is needed) to
		/// Process.Start. Returns false without opening anything when a required login fails.
		/// </summary>
		public async Task<bool> OpenUrl(string page, bool needLogin = true)
		{
			bool ret = false;
			bool allowed = !needLogin;
			if (!allowed)
			{
				allowed = await this.LoginAsync(false);
			}
			if (allowed)
			{
				ret = true;
				string url = needLogin ? this.m_accessToken.ToString() : "none";
				Process.Start(this.m_baseUrl + "login/" + page + "/" + url);
			}
			return ret;
		}

		/// <summary>
		/// Returns null when login fails.
		/// </summary>
		public async Task<string> GetCartUrlAsync()
		{
			if (await this.LoginAsync(false))
			{
				return this.m_baseUrl + "login/cart/" + this.m_accessToken.ToString();
			}
			return null;
		}

		public async Task<string> GetCheckoutUrlAsync()
		{
			if (await this.LoginAsync(false))
			{
				return this.m_baseUrl + "login/checkout/" + this.m_accessToken.ToString();
			}
			return null;
		}

		/// <summary>
		/// Requests the login endpoint with the token as query on the given client, so the server's
		/// session cookies land in that client's container. Returns null when the reply's "login"
		/// flag is false or the request fails. When LoginAsync itself fails, the client is returned
		/// without the session request.
		/// </summary>
		public async Task<HttpClient> StartSession(HttpClient client)
		{
			if (client == null)
			{
				client = this.InitHttpClient(null, true);
			}
			if (await this.LoginAsync(false))
			{
				JObject session = null;
				try
				{
					Params p = new Params(this.m_accessToken);
					session = JObject.Parse(await client.GetStringAsync(this.m_baseUrl + "login" + p.Get()));
					if (!session["login"].Value<bool>())
					{
						Utils.Error("unable to start wordpress session.");
						client = null;
					}
				}
				catch (Exception ex)
				{
					this.LogWordpressError("login", session, ex);
					client = null;
				}
			}
			return client;
		}

		/// <summary>
		/// Returns null when no container has been saved or when login fails.
		/// </summary>
		public async Task<CookieContainer> GetSessionCookieContainer()
		{
			CookieContainer ret = null;
			bool allowed = this.m_cc != null;
			if (allowed)
			{
				allowed = await this.LoginAsync(false);
			}
			if (allowed)
			{
				ret = this.m_cc;
			}
			return ret;
		}

		/// <summary>
		/// Counts against the asset's original product id, not its own id.
		/// </summary>
		public async Task<bool> IncrementDownloadCounter(Asset asset)
		{
			return await this.IncrementDownloadCounter(asset.OriId);
		}

		/// <summary>
		/// Sends GET download/{id} with the token and returns true only when the server's JSON
		/// reports code "success".
		/// </summary>
		public async Task<bool> IncrementDownloadCounter(long id)
		{
			bool ret = false;
			if (await this.LoginAsync(false))
			{
				Params p = new Params(this.m_accessToken);
				JObject response = await this.HttpGet("download/" + id.ToString(), p, null);
				try
				{
					if (response != null && response["code"].ToString().Equals("success"))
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

		/// <summary>
		/// Needs no login. expiry_date is first read as a list of [versionCode, text] pairs, taking
		/// the text whose code equals Config.VERSION_CODE. If that throws, it is read as a single
		/// string, and if that also fails it becomes empty. The version fields and the discount
		/// from this reply overwrite the stored ones; a missing field returns false and leaves
		/// settings set but not saved.
		/// </summary>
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
				Settings.Set("discount", info["discount"].ToString(Formatting.None));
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

		/// <summary>
		/// Returns the "messages" array, or null when the key is absent. A null response throws
		/// inside the try and is logged.
		/// </summary>
		public async Task<JArray> GetMessageAsync()
		{
			JArray ret = null;
			Utils.Debug("begin GetMessageAsync");
			JObject response = await this.HttpGet("messages", null, null);
			try
			{
				if (response.ContainsKey("messages"))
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
