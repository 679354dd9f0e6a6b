/*
 * Starts the loopback page server, then fetches its page to check that both local addresses show
 * the current heart rate, that each request reflects the latest value, and that the two styles
 * render differently.
 */
using System.Net.Http;
using System.Threading.Tasks;
using HRWS.Properties;
using HRWS.WebSource;
using Xunit;

namespace HRWS.Tests
{
	public class WebServerTests
	{
		[Fact]
		public async Task PageShowsCurrentHeartRateOnBothAddressesInTheStoredStyle()
		{
			// As Window_Loaded and a heart rate notification do
			WebServer.Start();
			WebServer.currentHeartRate = "72";
			using (var client = new HttpClient())
			{
				Assert.Contains("72", await client.GetStringAsync("http://localhost:8080/"));
				Assert.Contains("72", await client.GetStringAsync("http://127.0.0.1:8080/"));

				WebServer.currentHeartRate = "135";
				string firstStyle = await client.GetStringAsync("http://127.0.0.1:8080/");
				Assert.Contains("135", firstStyle);
				// The page is rebuilt on every request, so the earlier value must be gone.
				Assert.DoesNotContain("72", firstStyle);

				// An empty setting is the first style; the tags are those of listBoxWebSourceStyles
				Settings.Default.WebSourceStyle = "Text";
				// Every style other than "Heart" renders as "N BPM", so this matches the first
				// page unless the stored setting was "Heart".
				Assert.Equal(firstStyle, await client.GetStringAsync("http://127.0.0.1:8080/"));
				Settings.Default.WebSourceStyle = "Heart";
				string heart = await client.GetStringAsync("http://127.0.0.1:8080/");
				Assert.Contains("135", heart);
				// Heart puts a red heart before the number, so its page differs while still
				// showing 135.
				Assert.NotEqual(firstStyle, heart);
			}
		}
	}
}
