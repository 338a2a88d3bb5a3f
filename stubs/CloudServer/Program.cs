// Stand-in for the compliance cloud server's host: `dotnet run --project stubs/CloudServer -- [port] [folder]` serves until Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace CloudServer
{
	public static class Program
	{
		/// <summary>
		/// Port (default 5080) and the folder for requests.jsonl (default CloudServer in the temp folder; what it holds is read back).
		/// </summary>
		public static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
			string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "CloudServer");
			using (var server = new Server(folder))
			{
				server.RequestStored += r => Console.WriteLine(r.Time.ToString("HH:mm:ss") + " " + r.Method + " " + r.Path + " " + r.Status + " " + r.Reply);
				server.Start(port);
				Console.WriteLine("Cloud server on " + server.BaseUrl + " (set the server address to it); requests go to " + server.LogFile);
				var stop = new ManualResetEvent(false);
				Console.CancelKeyPress += (s, e) =>
				{
					e.Cancel = true;
					stop.Set();
				};
				stop.WaitOne();
			}
			return 0;
		}
	}
}
