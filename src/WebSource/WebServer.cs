using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using HRWS.Properties;

namespace HRWS.WebSource
{
	/// <summary>
	/// The page for an OBS browser source at http://localhost:8080/. A TcpListener on the loopback
	/// address needs no HTTP.sys URL reservation, so no administrator rights.
	/// </summary>
	public static class WebServer
	{
		// Set on every heart rate notification
		public static string currentHeartRate = string.Empty;

		/// <summary>
		/// Returns at once; the listener serves in the background until the program exits.
		/// </summary>
		public static void Start()
		{
			var listener = new TcpListener(IPAddress.Loopback, 8080);
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					TcpClient client = await listener.AcceptTcpClientAsync();
					_ = ServeAsync(client);
				}
			});
		}

		private static async Task ServeAsync(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				// Every path gets the same page, so the request is only read up to its blank line
				var reader = new StreamReader(stream, Encoding.ASCII);
				while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
				{
				}
				byte[] body = Encoding.UTF8.GetBytes(Page());
				byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
				await stream.WriteAsync(head);
				await stream.WriteAsync(body);
			}
		}

		/// <summary>
		/// The style is read on each request, so a new selection shows on the next reload. The
		/// page reloads itself every second.
		/// </summary>
		private static string Page()
		{
			// An empty style means the first one, "Text"
			string content = Settings.Default.WebSourceStyle switch
			{
				"Heart" => $"<span style=\"color:red\">&#x2764;</span> {currentHeartRate}",
				_ => $"{currentHeartRate} BPM"
			};
			return $"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"refresh\" content=\"1\"></head><body style=\"margin:0;color:white;font:bold 48px sans-serif\">{content}</body></html>";
		}
	}
}
