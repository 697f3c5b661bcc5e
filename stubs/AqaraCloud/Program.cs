// Console host of the Aqara cloud and push stand-in: args [devices.json] [httpPort] [pushPort].
using System;
using System.IO;

namespace AqaraCloud
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "devices.json");
            int httpPort = args.Length > 1 ? int.Parse(args[1]) : 8080, pushPort = args.Length > 2 ? int.Parse(args[2]) : 9876;
            using AqaraCloudServer server = new AqaraCloudServer(file, httpPort, pushPort) { Output = Console.WriteLine };
            server.Start();
            Console.WriteLine("ApiBase " + server.ApiBase);
            Console.WriteLine("PushServer " + server.PushServer);
            string line;
            while ((line = Console.ReadLine()) != null)
                if (line.Trim().Length > 0) Console.WriteLine(server.Command(line));
        }
    }
}
