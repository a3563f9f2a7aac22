// Stand-in for the online asset shop that the plug-in talks to: its REST API under
// wp-json/<api>/ and the pages that the plug-in opens in the browser. The real shop can't be had
// here. It serves what shop.json holds, checks passwords, issues tokens that expire, keeps a
// session per cookie, and a cart and download counts per user. It takes no payment: its checkout
// page says the order is unpaid, and only a test's own call (Grant) makes a product owned.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ShopServer
{
    public class Shop
    {
        private readonly JObject m_data;
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<string, Tuple<JObject, DateTime>> m_tokens = new Dictionary<string, Tuple<JObject, DateTime>>();
        private readonly Dictionary<string, JObject> m_sessions = new Dictionary<string, JObject>();
        private readonly Dictionary<JObject, List<long>> m_carts = new Dictionary<JObject, List<long>>();
        private readonly Dictionary<JObject, Dictionary<long, int>> m_downloads = new Dictionary<JObject, Dictionary<long, int>>();

        /// <summary>
        /// The address to put into the plug-in's "url" setting.
        /// </summary>
        public string Url { get; }

        public Shop(JObject data, int port)
        {
            m_data = data;
            Url = "http://127.0.0.1:" + port + "/";
            m_listener.Prefixes.Add(Url);
        }

        public void Start()
        {
            m_listener.Start();
            Task.Run(async () =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await m_listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Task.Run(() => Answer(context));
                }
            });
        }

        public void Stop()
        {
            m_listener.Close();
        }

        /// <summary>
        /// Makes a product owned by a user, as a paid order would. Only a caller in this process
        /// can do it; no request can.
        /// </summary>
        public void Grant(string username, long productId)
        {
            lock (m_data)
            {
                User(username)["owns"][productId.ToString()] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }

        public int DownloadCount(string username, long productId)
        {
            lock (m_data)
            {
                return m_downloads.TryGetValue(User(username), out var counts) && counts.TryGetValue(productId, out int count) ? count : 0;
            }
        }

        public List<long> Cart(string username)
        {
            lock (m_data)
            {
                return m_carts.TryGetValue(User(username), out var cart) ? cart.ToList() : new List<long>();
            }
        }

        private JObject User(string username)
        {
            return m_data["users"].Cast<JObject>().First(u => (string)u["username"] == username);
        }

        private JObject Product(long id)
        {
            return m_data["products"].Cast<JObject>().FirstOrDefault(p => (long)p["id"] == id);
        }

        private static bool IsFree(JObject product)
        {
            return float.Parse((string)product["regular_price"], CultureInfo.InvariantCulture) == 0;
        }

        /// <summary>
        /// A user owns what was bought, what a bought bundle holds, and every free product.
        /// </summary>
        private bool Owns(JObject user, JObject product)
        {
            JObject owns = (JObject)user["owns"];
            return IsFree(product)
                || owns.ContainsKey(product["id"].ToString())
                || owns.Properties().Any(o => Product(long.Parse(o.Name))?["bundle"]?.Values<long>().Contains((long)product["parent"]) == true);
        }

        private JObject TokenUser(string token)
        {
            return token != null && m_tokens.TryGetValue(token, out var t) && t.Item2 > DateTime.Now ? t.Item1 : null;
        }

        private JObject SessionUser(HttpListenerRequest request)
        {
            Cookie cookie = request.Cookies["shop_session"];
            return cookie != null && m_sessions.TryGetValue(cookie.Value, out var user) ? user : null;
        }

        private static JObject Error(string code, string message, int status)
        {
            return new JObject { ["code"] = code, ["message"] = message, ["data"] = new JObject { ["status"] = status } };
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            object answer;
            try
            {
                lock (m_data)
                {
                    answer = Route(context.Request, response);
                }
            }
            catch (Exception e)
            {
                answer = Error("rest_fatal_error", e.Message, 500);
            }
            byte[] body = answer as byte[];
            if (answer is string page)
            {
                response.ContentType = "text/html; charset=utf-8";
                body = Encoding.UTF8.GetBytes(page);
            }
            else if (answer is JToken json)
            {
                response.ContentType = "application/json; charset=utf-8";
                response.StatusCode = (int?)(json as JObject)?["data"]?["status"] ?? 200;
                body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            }
            try
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Answers a request with JSON, an HTML page (a string) or a file (bytes).
        /// </summary>
        private object Route(HttpListenerRequest request, HttpListenerResponse response)
        {
            string site = request.Url.GetLeftPart(UriPartial.Authority) + "/";
            string api = "/wp-json/" + m_data["api"] + "/";
            string path = request.Url.AbsolutePath;
            if (!path.StartsWith(api))
            {
                string[] part = path.Trim('/').Split('/');
                switch (part[0])
                {
                    case "files":
                        return ServeFile(request, part[1]);
                    case "my-account":
                        return Page("My account", "<p>Sign in to the shop to see your orders and downloads.</p>");
                    case "manager":
                        return Page("Downloads", "<p><a href=\"" + Info(site)["download_url"] + "\">TelvoNex " + m_data["info"]["version_name"] + "</a></p>");
                    case "changelog":
                        return Page("What's new", "<p>TelvoNex " + m_data["info"]["version_name"] + "</p>");
                    case "banner":
                        return Page("Banner", "<a href=\"" + site + "my-account/#open\">Visit the shop</a> <a href=\"#close\">Close</a>");
                }
                return Error("rest_no_route", "No route was found.", 404);
            }
            string[] route = path.Substring(api.Length).Trim('/').Split('/');
            string last = route.Last();
            switch (route[0])
            {
                case "logintoken":
                    return LoginToken(Form(request));
                case "user_info":
                    return UserInfo(TokenUser(last));
                case "library":
                    return new JArray(m_data["products"].Cast<JObject>().Select(p => Listed(p)));
                case "user_library":
                    return UserLibrary(TokenUser(last), site);
                case "catags":
                    return new JObject { ["categories"] = m_data["categories"], ["tags"] = m_data["tags"] };
                case "login":
                    return route.Length > 2 ? CartPage(TokenUser(last), route[1] == "checkout") : Login(TokenUser(last), response);
                case "cart":
                    return PostCart(SessionUser(request), Form(request));
                case "download":
                    return CountDownload(TokenUser(last), long.Parse(route[1]));
                case "info":
                    return Info(site);
                case "messages":
                    return new JObject { ["messages"] = new JArray(m_data["messages"].Select(m => Absolute((JObject)m.DeepClone(), site))) };
            }
            return Error("rest_no_route", "No route was found.", 404);
        }

        private static Dictionary<string, string> Form(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return reader.ReadToEnd().Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('='))
                    .ToDictionary(pair => Uri.UnescapeDataString(pair[0].Replace('+', ' ')), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1].Replace('+', ' ') : ""));
            }
        }

        private JObject LoginToken(Dictionary<string, string> form)
        {
            form.TryGetValue("username", out string username);
            form.TryGetValue("password", out string password);
            JObject user = m_data["users"].Cast<JObject>().FirstOrDefault(u => (string)u["username"] == username && (string)u["password"] == password);
            if (user == null)
            {
                return Error("error", "Unknown user name or wrong password.", 403);
            }
            string token = Guid.NewGuid().ToString("N");
            int time = (int)m_data["token_time"];
            m_tokens[token] = Tuple.Create(user, DateTime.Now.AddSeconds(time));
            return new JObject { ["token"] = token, ["time"] = time };
        }

        private JObject UserInfo(JObject user)
        {
            if (user == null)
            {
                return Error("invalid_token", "The token is invalid or expired.", 403);
            }
            return new JObject
            {
                ["firstname"] = user["firstname"],
                ["lastname"] = user["lastname"],
                ["email"] = user["email"],
                ["currency"] = user["currency"],
                ["discount"] = user["discount"] ?? m_data["discount"]
            };
        }

        /// <summary>
        /// A product as the library lists it: currency prices as JSON text, and its popularity
        /// counted from its downloads.
        /// </summary>
        private JObject Listed(JObject product)
        {
            long id = (long)product["id"];
            return new JObject
            {
                ["id"] = id,
                ["parent"] = product["parent"],
                ["title"] = product["title"],
                ["name"] = product["name"],
                ["description"] = product["description"] ?? "",
                ["short_description"] = product["short_description"] ?? "",
                ["regular_price"] = product["regular_price"],
                ["sale_price"] = product["sale_price"] ?? "",
                ["sale_price_dates_to"] = product["sale_price_dates_to"] ?? "",
                ["regular_currency_prices"] = (product["regular_currency_prices"] ?? new JObject()).ToString(Formatting.None),
                ["sale_currency_prices"] = (product["sale_currency_prices"] ?? new JObject()).ToString(Formatting.None),
                ["images"] = product["images"] ?? new JArray(),
                ["videolink"] = product["videolink"] ?? "",
                ["cats"] = product["cats"] ?? new JArray(),
                ["tags"] = product["tags"] ?? new JArray(),
                ["upload_time"] = product["upload_time"],
                ["popularity"] = m_downloads.Values.Sum(counts => counts.TryGetValue(id, out int count) ? count : 0)
            };
        }

        /// <summary>
        /// What a user bought, and the free products; without a valid token, the free ones alone.
        /// </summary>
        private JArray UserLibrary(JObject user, string site)
        {
            JObject owns = (JObject)user?["owns"] ?? new JObject();
            JArray library = new JArray();
            foreach (JObject product in m_data["products"].Cast<JObject>().Where(p => IsFree(p) || owns.ContainsKey(p["id"].ToString())))
            {
                JObject entry = new JObject
                {
                    ["id"] = product["id"],
                    ["ori_id"] = product["id"],
                    ["filename"] = product["name"] + ".zip",
                    ["link"] = site + "files/" + product["id"],
                    ["purchase_time"] = owns[product["id"].ToString()] ?? 0
                };
                if (product["bundle"] != null)
                {
                    entry["bundle_ids"] = string.Join(",", product["bundle"].Values<long>());
                }
                library.Add(entry);
            }
            return library;
        }

        private JObject Login(JObject user, HttpListenerResponse response)
        {
            if (user == null)
            {
                return new JObject { ["login"] = false };
            }
            string session = Guid.NewGuid().ToString("N");
            m_sessions[session] = user;
            response.SetCookie(new Cookie("shop_session", session, "/"));
            return new JObject { ["login"] = true };
        }

        /// <summary>
        /// "add" replaces the user's cart with the ids sent, "addnext" adds them to it.
        /// </summary>
        private JObject PostCart(JObject user, Dictionary<string, string> form)
        {
            if (user == null)
            {
                return Error("rest_forbidden", "No shop session.", 401);
            }
            if (!m_carts.TryGetValue(user, out List<long> cart) || form["method"] == "add")
            {
                m_carts[user] = cart = new List<long>();
            }
            foreach (long id in JArray.Parse(form["data"]).Values<long>())
            {
                if (Product(id) != null && !cart.Contains(id))
                {
                    cart.Add(id);
                }
            }
            return new JObject { ["cart"] = new JArray(cart) };
        }

        private object CartPage(JObject user, bool checkout)
        {
            if (user == null)
            {
                return Page("Cart", "<p>Please sign in.</p>");
            }
            List<JObject> items = (m_carts.TryGetValue(user, out List<long> cart) ? cart : new List<long>()).Select(Product).ToList();
            float total = items.Sum(Price);
            return Page(checkout ? "Checkout" : "Cart",
                "<ul>" + string.Concat(items.Select(p => "<li>" + p["title"] + ": " + Price(p).ToString("0.00", CultureInfo.InvariantCulture) + " EUR</li>")) + "</ul>"
                + "<p>Total: " + total.ToString("0.00", CultureInfo.InvariantCulture) + " EUR</p>"
                + (checkout ? "<p>This order is unpaid: this stand-in takes no payment.</p>" : ""));
        }

        /// <summary>
        /// The price in euro, the sale price while the sale lasts.
        /// </summary>
        private static float Price(JObject product)
        {
            string to = (string)product["sale_price_dates_to"];
            bool onSale = !string.IsNullOrEmpty((string)product["sale_price"])
                && (string.IsNullOrEmpty(to) || long.Parse(to) > DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            return float.Parse((string)product[onSale ? "sale_price" : "regular_price"], CultureInfo.InvariantCulture);
        }

        private JObject CountDownload(JObject user, long id)
        {
            if (user == null || Product(id) == null)
            {
                return Error("rest_forbidden", "Invalid token or product.", 403);
            }
            if (!m_downloads.TryGetValue(user, out var counts))
            {
                m_downloads[user] = counts = new Dictionary<long, int>();
            }
            counts[id] = (counts.TryGetValue(id, out int count) ? count : 0) + 1;
            return new JObject { ["code"] = "success" };
        }

        private JObject Info(string site)
        {
            JObject info = (JObject)m_data["info"].DeepClone();
            info["download_url"] = site + "files/TelvoNex_" + info["version_code"] + ".exe";
            info["changelog_url"] = site + "changelog/";
            info["discount"] = m_data["discount"];
            return info;
        }

        private static JObject Absolute(JObject message, string site)
        {
            if (message["url"] != null && !((string)message["url"]).StartsWith("http"))
            {
                message["url"] = site + message["url"];
            }
            return message;
        }

        /// <summary>
        /// A product's file, a zip that holds its 3ds Max scene, for its owners within their
        /// session; a free one for anyone. Also the installer of the announced version.
        /// </summary>
        private object ServeFile(HttpListenerRequest request, string name)
        {
            if (name.StartsWith("TelvoNex_"))
            {
                return Encoding.ASCII.GetBytes("TelvoNex " + m_data["info"]["version_name"] + " installer (shop stand-in)");
            }
            JObject product = Product(long.Parse(name));
            JObject user = SessionUser(request);
            if (product == null || !(user == null ? IsFree(product) : Owns(user, product)))
            {
                return Error("rest_forbidden", "You don't own this product.", 403);
            }
            return Zip(product);
        }

        /// <summary>
        /// A bundle's zip also holds the file of each variation of the products that it lists.
        /// </summary>
        private byte[] Zip(JObject product)
        {
            using (MemoryStream zip = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create))
                {
                    using (StreamWriter scene = new StreamWriter(archive.CreateEntry(product["name"] + ".max").Open()))
                    {
                        // The .max entry holds a single line of text, not a 3ds Max scene as a
                        // real product file would.
                        scene.Write("3ds Max scene of " + product["title"] + " (shop stand-in)");
                    }
                    long[] bundle = product["bundle"]?.Values<long>().ToArray() ?? new long[0];
                    foreach (JObject held in m_data["products"].Cast<JObject>().Where(p => bundle.Contains((long)p["parent"])))
                    {
                        byte[] file = Zip(held);
                        using (Stream entry = archive.CreateEntry(held["name"] + ".zip").Open())
                        {
                            entry.Write(file, 0, file.Length);
                        }
                    }
                }
                return zip.ToArray();
            }
        }

        private static string Page(string title, string body)
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>" + title + "</title></head><body><h1>" + title + "</h1>" + body + "</body></html>";
        }
    }
}
