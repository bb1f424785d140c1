namespace Controller
{
	public partial class App : System.Windows.Application
	{
	}
}
