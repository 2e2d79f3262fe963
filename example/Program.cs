using System;
using System.Threading;
using edRemoteWindowProxy;

namespace edRemoteWindowExample
{
	// The host application's part: launch the remote window, connect, open each file named on the command line.
	public static class Program
	{
		public static void Main(string[] args)
		{
			var proxy = new RemoteProxy();
			proxy.LaunchRemoteWindow(100, 100, 800, 600);
			// Up to 100 tries, 200 ms apart (about 20 s), while the remote window process starts
			// listening.
			for (var attempt = 0; attempt < 100 && !proxy.InitializeConnection(); attempt++)
			{
				Thread.Sleep(200);
			}

			Console.WriteLine($"connected: {proxy.Ping()}");
			foreach (var file in args)
			{
				proxy.OpenFile(file, IntPtr.Zero);
				// Wait until loading ends so the percentage and result printed below are final.
				while (proxy.Loading())
				{
					Thread.Sleep(100);
				}

				Console.WriteLine($"{file}: loaded {proxy.LoadingPercentage()}%, success {proxy.LoadSuccess()}");
				proxy.CloseFile(IntPtr.Zero);
			}

			proxy.CloseRemoteWindow();
		}
	}
}
