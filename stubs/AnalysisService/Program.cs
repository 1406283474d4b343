// Stand-in for the analysis service the chat posts to (ApiInterface.ip + "/metadata"), written for this project.
using System;
using System.Threading;

namespace AnalysisService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            Service service = new Service(port);
            service.Start();
            Console.WriteLine("Analysis service listening on http://127.0.0.1:" + port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
