using System.Windows;

namespace HRWS.Controls
{
	/// <summary>
	/// Modal notice in the look of the main window's popups.
	/// </summary>
	public partial class CustomMessageBox : Window
	{
		public CustomMessageBox()
		{
			InitializeComponent();
		}

		public static void Show(Window owner, string message, string title)
		{
			var messageBox = new CustomMessageBox
			{
				Owner = owner,
				Title = title
			};
			messageBox.textBlockMessage.Text = message;
			messageBox.ShowDialog();
		}

		private void buttonOk_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
