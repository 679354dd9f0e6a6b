namespace HRWS {
	public partial class App : System.Windows.Application {
	}
}
