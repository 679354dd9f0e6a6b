using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace HRWS.Klassen
{
	public static class UpdateService
	{
		private static readonly Uri updateUri = new("https://project.example/update.json");

		/// <summary>
		/// Loads the update file and tells the user when its version is newer. Returns null when
		/// the file cannot be loaded or read, and the changelog then shows its error text.
		/// </summary>
		public static async Task<UpdateInfo?> CheckForUpdatesAsync(string currentVersion)
		{
			try
			{
				using (var client = new HttpClient())
				{
					string json = await client.GetStringAsync(updateUri);
					UpdateInfo? updateInfo = JsonSerializer.Deserialize<UpdateInfo>(json);
					if (updateInfo?.version != null && new Version(updateInfo.version) > new Version(currentVersion))
					{
						Controls.CustomMessageBox.Show(Application.Current.MainWindow, $"Version {updateInfo.version} is available on the website.", "Update");
					}
					return updateInfo;
				}
			}
			catch
			{
				return null;
			}
		}
	}
}
