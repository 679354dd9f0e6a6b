/*
 * Draws a heart-rate line graph in a draggable window and lets the user hide parts of it. Callers
 * pass points to RefreshGraph, which scales their Y values to the canvas height and updates the
 * current-rate and top-of-scale labels. Three checkbox handlers toggle the visibility of the grid
 * lines, the min/max labels and the current-rate label, and store each choice in application
 * settings. When the window loads, the checkboxes are set from those stored settings.
 */
namespace HRWS {
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using HRWS.Properties;

	/// <summary>
	/// Interaction logic for GraphWindow.xaml
	/// </summary>
	public partial class GraphWindow : Window {
		public GraphWindow() {
			this.InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e) {
			this.LoadGraphSettings();
		}
		/// <summary>
		/// X values are used unchanged, and Y is scaled so that maxHeartRate + yOffset maps to the
		/// top of the canvas. ActualHeight is 0 before layout, so every point then lands at y = 0.
		/// </summary>
		public void RefreshGraph(List<Point> points, double maxHeartRate, double yOffset, int currentHeartRate) {
			double height = this.GraphCanvas.ActualHeight;
			this.GraphPolyline.Points.Clear();
			foreach (Point point in points) {
				// Canvas Y grows downward, so the value is flipped. Example: height 130, top 160
				// (peak 100 + offset 60), point.Y 80 gives 130 - 65 = 65, mid-canvas.
				double y = height - ((point.Y / (maxHeartRate + yOffset)) * height);
				this.GraphPolyline.Points.Add(new Point(point.X, y));
			}
			// A rate of 0 is treated as no reading, and the label is left blank instead of showing
			// "0".
			this.textBlockCurrentHeartRate.Text = currentHeartRate != 0 ? currentHeartRate.ToString() : string.Empty;
			// The label shows the top of the scale, including the offset. For example, max 100 and
			// offset 60 give "160 bpm".
			this.textBlockMaxValue.Text = $"{(maxHeartRate + yOffset)} bpm";
		}

		private void graphBorder_MouseDown(object sender, MouseButtonEventArgs e) {
			// WPF's DragMove requires the left button to be down, so other buttons are ignored.
			if (e.LeftButton == MouseButtonState.Pressed) {
				this.DragMove();
			}
		}

		private void buttonGraphSettings_Click(object sender, RoutedEventArgs e) {
			this.SettingsPopup.IsOpen = true;
		}

		private void checkboxLinesChanged(object sender, RoutedEventArgs e) {
			// A null (indeterminate) state counts as unchecked, so the lines are shown.
			if (((CheckBox)sender).IsChecked.GetValueOrDefault()) {
				line1.Visibility = Visibility.Hidden;
				line2.Visibility = Visibility.Hidden;
				line3.Visibility = Visibility.Hidden;
				line4.Visibility = Visibility.Hidden;
				line5.Visibility = Visibility.Hidden;
				Settings.Default.GraphHideLines = true;
			} else {
				line1.Visibility = Visibility.Visible;
				line2.Visibility = Visibility.Visible;
				line3.Visibility = Visibility.Visible;
				line4.Visibility = Visibility.Visible;
				line5.Visibility = Visibility.Visible;
				Settings.Default.GraphHideLines = false;
			}
			// Saving here makes the choice persist to the next run without a separate save step.
			Settings.Default.Save();
		}
		private void checkboxHideMinMaxChanged(object sender, RoutedEventArgs e) {
			if (((CheckBox)sender).IsChecked.GetValueOrDefault()) {
				this.textBlockMinValue.Visibility = Visibility.Hidden;
				this.textBlockMaxValue.Visibility = Visibility.Hidden;
				Settings.Default.GraphHideMinMax = true;
			} else {
				this.textBlockMinValue.Visibility = Visibility.Visible;
				this.textBlockMaxValue.Visibility = Visibility.Visible;
				Settings.Default.GraphHideMinMax = false;
			}
			Settings.Default.Save();
		}
		private void checkboxHideHeartRateChanged(object sender, RoutedEventArgs e) {
			if (((CheckBox)sender).IsChecked.GetValueOrDefault()) {
				this.textBlockCurrentHeartRate.Visibility = Visibility.Hidden;
				Settings.Default.GraphHideHeartRate = true;
			} else {
				this.textBlockCurrentHeartRate.Visibility = Visibility.Visible;
				Settings.Default.GraphHideHeartRate = false;
			}
			Settings.Default.Save();
		}
		private void LoadGraphSettings() {
			// Each assignment runs through the window's Dispatcher, so it executes on the UI
			// thread that owns the checkboxes.
			this.Dispatcher.Invoke(() => this.checkboxLines.IsChecked = Settings.Default.GraphHideLines);
			this.Dispatcher.Invoke(() => this.checkboxHideMinMax.IsChecked = Settings.Default.GraphHideMinMax);
			this.Dispatcher.Invoke(() => this.checkboxHideHeartRate.IsChecked = Settings.Default.GraphHideHeartRate);
		}
	}
}
