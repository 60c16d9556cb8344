/*
 * Starts a server process on a port the system reports free, waits until that port accepts
 * connections, then routes the Tool's HTTP requests to it through a proxy variable. Login runs the
 * tool's login command against the running server, and Dispose stops the server before deleting
 * the Tool's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Xamarin.Components.Tests
{
	// Starts the store stand-in (stubs/StoreServer) on a free port and points a Tool at it,
	// as the README says: COMPONENTS_SERVER names the store, http_proxy carries it here.
	public class Store : IDisposable
	{
		public readonly Tool Tool = new Tool ();
		public readonly string Data;
		readonly Process server;

		public Store ()
		{
			Data = Tool.InDir ("store");
			var listener = new TcpListener (IPAddress.Loopback, 0);
			listener.Start ();
			// Port 0 makes the system pick an unused port, and the listener is stopped at once so
			// the server process can bind that port itself.
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop ();
			// Keeps the path from "bin" onward, so ".../tests/bin/Debug/net6.0/" becomes
			// "bin/Debug/net6.0/" and the server dll is taken from the same build folder; without
			// a "bin" segment, -1 + 1 keeps the whole path.
			var output = AppContext.BaseDirectory.Substring (AppContext.BaseDirectory.LastIndexOf (Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar) + 1);
			var info = new ProcessStartInfo ("dotnet") { UseShellExecute = false };
			foreach (var arg in new[] { Path.Combine (Tool.RepoRoot, "stubs", "StoreServer", output, "StoreServer.dll"), port.ToString (), Data, "me@example.test", "secret" })
				info.ArgumentList.Add (arg);
			server = Process.Start (info);
			// Tries 0 to 99 sleep 100 ms and retry, about 10 s in all; at try 100 the filter fails
			// and the SocketException leaves the constructor.
			for (var tries = 0; ; tries++) {
				try {
					using (new TcpClient ("127.0.0.1", port))
						break;
				} catch (SocketException) when (tries < 100) {
					Thread.Sleep (100);
				}
			}
			Tool.Env ["COMPONENTS_SERVER"] = "http://components.example.test";
			Tool.Env ["http_proxy"] = "http://127.0.0.1:" + port;
		}

		public (int Code, string Output) Login (string password = "secret")
		{
			return Tool.Run (null, "login", "me@example.test", "--password=" + password);
		}

		public void Dispose ()
		{
			server.Kill ();
			server.WaitForExit ();
			Tool.Dispose ();
		}
	}
}
