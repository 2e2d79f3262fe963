/*
 * Two steps for starting the window process and connecting to it.
 */
namespace edRemoteWindowProxy
{
	public interface IConnect
	{
		void LaunchRemoteWindow(double x, double y, double width, double height);
		bool InitializeConnection();
	}
}
