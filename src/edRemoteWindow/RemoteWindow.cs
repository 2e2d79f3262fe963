using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Windows;
using System.Windows.Forms;
using eDrawings;

namespace edRemoteWindow
{
	/// <summary>
	/// Single instance mode is needed because the ServiceHost is built around this one existing
	/// form, which every client then shares.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
	public class RemoteWindow : Form, IRemote
	{
		private readonly ViewerControl _viewer = new ViewerControl { Dock = DockStyle.Fill };
		private readonly bool _startFullUi;
		private IntPtr _ownerHandle;

		public IntPtr OwnerHandle => _ownerHandle;

		public RemoteWindow(double x, double y, double width, double height)
		{
			Text = "edRemoteWindow";
			StartPosition = FormStartPosition.Manual;
			SetBounds((int)x, (int)y, (int)width, (int)height);
			Controls.Add(_viewer);
			// Remembers the viewer's starting FullUI so that ResetUI can return to it.
			_startFullUi = _viewer.FullUI;
		}

		[STAThread]
		public static void Main(string[] args)
		{
			// Finds the flag and parses the value offset places after it; with "-s 0 0 200 100",
			// Arg("-s", 3) reads 200.
			double Arg(string name, int offset = 1) => double.Parse(args[Array.IndexOf(args, name) + offset]);

			var port = (int)Arg("-p");
			var pid = (int)Arg("-pid");
			var window = new RemoteWindow(Arg("-s"), Arg("-s", 2), Arg("-s", 3), Arg("-s", 4));
			var host = new ServiceHost(window);
			// The address has the port in both the host part and the path, so a client must build
			// exactly this address to connect.
			host.AddServiceEndpoint(typeof(IRemote), new NetTcpBinding(), $"net.tcp://127.0.0.1:{port}/edRemoteWindow{port}/Remote");
			host.Open();
			Trace.WriteLine($"Serving on port {port} for process {pid}", "edRemoteWindow");

			// This Windows Forms timer ticks on the UI thread, so window.Close can be called
			// directly without Invoke.
			var watch = new Timer { Interval = 1000, Enabled = true };
			watch.Tick += (sender, e) =>
			{
				try
				{
					// GetProcessById throws ArgumentException when no process has that id; that
					// case and an exited process both fall through to Close.
					if (!Process.GetProcessById(pid).HasExited)
					{
						return;
					}
				}
				catch (ArgumentException)
				{
					// process pid is gone
				}

				window.Close();
			};
			// Application.Run blocks until the window closes, after which Main returns and the
			// process ends.
			Application.Run(window);
		}

		/// <summary>
		/// Invoke runs the call on the form's UI thread, waits for it and returns its boxed result,
		/// which is cast back to T; the caller's member name goes to the trace.
		/// </summary>
		private T OnUi<T>(Func<T> call, [CallerMemberName] string name = "")
		{
			Trace.WriteLine("Entering " + name, "edRemoteWindow");
			return (T)Invoke(call);
		}

		private void OnUi(Action call, [CallerMemberName] string name = "")
		{
			// The name is passed on explicitly; otherwise the trace would show this wrapper's name
			// instead of the service method's.
			OnUi(() =>
			{
				call();
				return true;
			}, name);
		}

		/// <summary>
		/// Does not go through OnUi, so it answers without waiting on the UI thread.
		/// </summary>
		public bool Ping() => true;

		/// <summary>
		/// With no active document the result is false; the two queries below likewise give false
		/// and 0.
		/// </summary>
		public bool LoadSuccess() => OnUi(() => _viewer.ActiveDocument?.Success ?? false);

		public bool Loading() => OnUi(() => _viewer.ActiveDocument?.Loading ?? false);

		public double LoadingPercentage() => OnUi(() => _viewer.ActiveDocument?.Percentage ?? 0);

		public void OpenFile(string filePath, IntPtr parentPtr, bool closePrevious = true, bool read_only = false)
		{
			OnUi(() =>
			{
				SetWindowOwner(parentPtr);
				if (closePrevious)
				{
					// With closePrevious false the new document stacks above the current one, and
					// closing it later makes the earlier one active again.
					_viewer.CloseActiveDoc();
				}

				_viewer.OpenDoc(filePath, read_only);
			});
		}

		public void OpenFileAndResize(string filePath, double x, double y, double width, double height, IntPtr parentPtr,
			bool closePrevious = true, bool read_only = false)
		{
			MoveRemoteWindow(x, y, width, height);
			OpenFile(filePath, parentPtr, closePrevious, read_only);
		}

		public void CloseFile(IntPtr parentPtr)
		{
			OnUi(() =>
			{
				SetWindowOwner(parentPtr);
				_viewer.CloseActiveDoc();
			});
		}

		/// <summary>
		/// Only records the handle, which OwnerHandle then returns.
		/// </summary>
		public bool SetWindowOwner(IntPtr parentPtr)
		{
			_ownerHandle = parentPtr;
			return true;
		}

		public void MoveRemoteWindow(double x, double y, double width, double height) => OnUi(() => SetBounds((int)x, (int)y, (int)width, (int)height));

		public void MinimizeRemoteWindow() => OnUi(() => WindowState = FormWindowState.Minimized);

		public void RestoreRemoteWindow() => OnUi(() => WindowState = FormWindowState.Normal);

		/// <summary>
		/// Closing the form ends Application.Run in Main, so the remote process exits.
		/// </summary>
		public void CloseRemoteWindow() => OnUi(Close);

		public Point GetRemoteWindowOrigin() => OnUi(() => new Point(Left, Top));

		public void ShowFullUi(bool show) => OnUi(() => _viewer.FullUI = show);

		public void ResetUI() => OnUi(() => _viewer.FullUI = _startFullUi);
	}
}
