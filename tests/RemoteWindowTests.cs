/*
 * Exercises the remote window end to end. Most tests start real edRemoteWindow processes through
 * RemoteProxy and poll until connected, then check window placement, the loading state of opened
 * files, and closing. One test checks that a window exits by itself once the process whose id it
 * was given ends. Another checks that proxy calls return defaults without a connection. The last
 * drives a RemoteWindow inside the test process. Parallel runs are disabled so launched windows
 * don't collide over ports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using eDrawings;
using edRemoteWindowProxy;
using Xunit;

// the tests share the port range from 666: one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace edRemoteWindow.Tests
{
	public class RemoteWindowTests
	{
		private static RemoteProxy Launch()
		{
			var proxy = new RemoteProxy();
			proxy.LaunchRemoteWindow(10, 20, 400, 300);
			// Up to 100 tries 200 ms apart, about 20 seconds; the proxy is returned whether or not
			// it connected.
			for (var attempt = 0; attempt < 100 && !proxy.InitializeConnection(); attempt++)
			{
				Thread.Sleep(200);
			}

			return proxy;
		}

		private static bool LoadSuccessOnceLoaded(RemoteProxy proxy)
		{
			while (proxy.Loading())
			{
				Thread.Sleep(50);
			}

			return proxy.LoadSuccess();
		}

		// the window manager changes the state of a window that is shown
		private static void WaitForState(Form window, FormWindowState state)
		{
			// Up to 50 waits of 50 ms; DoEvents pumps this thread's messages, which the window
			// needs to change state.
			for (var attempt = 0; attempt < 50 && window.WindowState != state; attempt++)
			{
				Thread.Sleep(50);
				Application.DoEvents();
			}

			Assert.Equal(state, window.WindowState);
		}

		[Fact]
		public void LaunchesTwoWindowsInPlaceAndClosesThem()
		{
			var first = Launch();
			var second = Launch();
			Assert.True(first.Ping());
			Assert.Equal(new Point(10, 20), first.GetRemoteWindowOrigin());
			first.MoveRemoteWindow(70, 80, 300, 200);
			Assert.Equal(new Point(70, 80), first.GetRemoteWindowOrigin());

			first.CloseRemoteWindow();
			Assert.True(first.RemoteProcess.WaitForExit(10000));
			Assert.True(second.Ping());
			// With Closing set, InitializeConnection reports false even though the window still
			// answers Ping.
			second.Closing = true;
			Assert.False(second.InitializeConnection());
			second.CloseRemoteWindow();
			Assert.True(second.RemoteProcess.WaitForExit(10000));
		}

		[Fact]
		public void OpensFilesFollowsTheirLoadingAndClosesThem()
		{
			var file = Path.GetTempFileName();
			// 1 << 20 bytes is 1 MiB, read in 64 KiB chunks: sixteen reads, ending at 100 percent.
			File.WriteAllBytes(file, new byte[1 << 20]);
			var missing = file + ".missing";
			var proxy = Launch();
			try
			{
				proxy.OpenFile(file, IntPtr.Zero);
				Assert.True(LoadSuccessOnceLoaded(proxy));
				Assert.Equal(100, proxy.LoadingPercentage());

				// closePrevious is false, so the missing file stacks above the loaded one; closing
				// it makes the loaded file active again, hence success.
				proxy.OpenFileAndResize(missing, 50, 60, 300, 200, IntPtr.Zero, false);
				Assert.False(LoadSuccessOnceLoaded(proxy));
				Assert.Equal(new Point(50, 60), proxy.GetRemoteWindowOrigin());
				proxy.CloseFile(IntPtr.Zero);
				Assert.True(proxy.LoadSuccess());

				// This call replaces the loaded file, so after closing it no document remains and
				// LoadSuccess is false.
				proxy.OpenFile(missing, IntPtr.Zero);
				Assert.False(LoadSuccessOnceLoaded(proxy));
				proxy.CloseFile(IntPtr.Zero);
				Assert.False(proxy.LoadSuccess());
			}
			finally
			{
				proxy.CloseRemoteWindow();
				File.Delete(file);
			}
		}

		[Fact]
		public void WindowClosesItselfWhenItsProcessIsGone()
		{
			// The sleep process lives about 3 seconds, so the window must still run at 2 seconds
			// and exit within 15.
			var parent = Process.Start("sleep", "3");
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "edRemoteWindow.exe");
			var window = Process.Start(exe, $"-p 700 -s 0 0 200 100 -pid {parent.Id}");
			Assert.False(window.WaitForExit(2000));
			Assert.True(window.WaitForExit(15000));
		}

		[Fact]
		public void CallsReturnQuietlyWhenNotConnected()
		{
			// This proxy is never launched or connected; every call must return without throwing,
			// and queries give false or the origin (0, 0).
			var proxy = new RemoteProxy();
			proxy.OpenFileAndResize("a.eprt", 0, 0, 100, 100, IntPtr.Zero);
			proxy.MoveRemoteWindow(0, 0, 100, 100);
			proxy.MinimizeRemoteWindow();
			proxy.RestoreRemoteWindow();
			proxy.ShowFullUi(false);
			proxy.ResetUI();
			proxy.CloseFile(IntPtr.Zero);
			proxy.CloseRemoteWindow();
			Assert.False(proxy.SetWindowOwner(IntPtr.Zero));
			Assert.False(proxy.LoadSuccess());
			Assert.Equal(new Point(0, 0), proxy.GetRemoteWindowOrigin());
			Assert.False(proxy.InitializeConnection());
		}

		[Fact]
		public void WindowMinimizesRestoresResetsItsUiAndKeepsItsOwner()
		{
			// Show creates the window handle that Invoke in OnUi needs; calls made on this owning
			// thread then run directly.
			using (var window = new RemoteWindow(0, 0, 300, 200))
			{
				window.Show();
				// The viewer is the only control the constructor adds.
				var viewer = (ViewerControl)window.Controls[0];
				window.MinimizeRemoteWindow();
				WaitForState(window, FormWindowState.Minimized);
				window.RestoreRemoteWindow();
				WaitForState(window, FormWindowState.Normal);

				window.ShowFullUi(false);
				Assert.False(viewer.FullUI);
				window.ResetUI();
				Assert.True(viewer.FullUI);

				// The file need not exist, since only the recorded owner handle is checked.
				window.OpenFile("a.eprt", (IntPtr)42);
				Assert.Equal((IntPtr)42, window.OwnerHandle);
				window.CloseFile((IntPtr)7);
				Assert.Equal((IntPtr)7, window.OwnerHandle);
			}
		}
	}
}
