using System.Collections.Generic;

namespace HRWS.Klassen
{
	/// <summary>
	/// The update file on the website; the names are its JSON keys.
	/// </summary>
	public class UpdateInfo
	{
		public string? version { get; set; }
		public List<string>? releaseNotes { get; set; }
	}
}
