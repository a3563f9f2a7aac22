// Starts the shop stand-in (see Shop.cs) on 127.0.0.1 at the port given on the command line.
using Newtonsoft.Json.Linq;
using System;
using System.IO;

namespace ShopServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop.json");
            Shop shop = new Shop(JObject.Parse(File.ReadAllText(data)), int.Parse(args[0]));
            shop.Start();
            Console.WriteLine("Shop stand-in at " + shop.Url + ". Press Enter to stop.");
            Console.ReadLine();
            shop.Stop();
        }
    }
}
