/*
 * Forwards each IRemote call from the host process to a separately launched window process over a
 * local net.tcp channel. LaunchRemoteWindow picks a free port and starts the executable with it.
 * InitializeConnection then builds a channel to the port held in _port and pings it. Most
 * forwarding methods do nothing while no channel exists and log caught errors through Trace. Some
 * also call InitializeConnection after a failure to get a fresh channel; the Closing flag stops
 * those reconnects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceModel;
using System.Windows;
using Microsoft.Win32;
using edRemoteWindow;

namespace edRemoteWindowProxy
{
	public class RemoteProxy : IRemote, IConnect
	{
		/// <summary>
		/// Starts at the lowest port FindFreePort scans. LaunchRemoteWindow replaces it, and
		/// InitializeConnection builds its address from it, so launching first makes the channel
		/// target the port the child was given.
		/// </summary>
		private int _port = 666;
		/// <summary>
		/// When true, InitializeConnection returns false at once, which also turns the catch
		/// handlers' reconnect calls into no-ops.
		/// </summary>
		private bool _closing;

		public bool Closing
		{
			get => _closing;
			set => _closing = value;
		}

		private Process _remoteProcess;
		/// <summary>
		/// Null until InitializeConnection creates a channel; the null checks below turn calls into
		/// no-ops before that.
		/// </summary>
		private IRemote _remoteClient;

		public Process RemoteProcess
		{
			get => _remoteProcess;
			set => _remoteProcess = value;
		}

		public void CloseRemoteWindow()
		{
			if (_remoteClient == null)
			{
				return;
			}

			try
			{
				Trace.WriteLine("Entering CloseRemoteWindow", "edRemoteWindowProxy");
				_remoteClient.CloseRemoteWindow();
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public bool InitializeConnection()
		{
			var bConnected = false;
			try
			{
				if (_closing)
				{
					return bConnected;
				}

				Trace.WriteLine("Entering InitializeConnection", "edRemoteWindowProxy");
				// Cleared first, so a failure before CreateChannel leaves no channel and the
				// guarded methods stay no-ops.
				_remoteClient = null;
				// The message cap is 5 MB (5 × 1024 × 1024 = 5242880). Opening may take 10
				// seconds, and an idle channel is kept for one day.
				var myBinding = new NetTcpBinding
				{
					MaxReceivedMessageSize = 5242880L,
					ReceiveTimeout = new TimeSpan(1, 0, 0, 0),
					OpenTimeout = new TimeSpan(0, 0, 10),
					ReaderQuotas = { MaxDepth = 655350, MaxStringContentLength = 655350, MaxArrayLength = 655350, MaxBytesPerRead = 655350 }
				};

				var factory = new ChannelFactory<IRemote>(myBinding);
				var endpoint = new EndpointAddress($"net.tcp://127.0.0.1:{_port}/edRemoteWindow{_port}/Remote");
				_remoteClient = factory.CreateChannel(endpoint);
				((IContextChannel)_remoteClient).OperationTimeout = new TimeSpan(0, 0, 5);

				// Each call through the channel may take at most 5 seconds. Any exception during
				// setup or the ping is swallowed and leaves the result false.
				bConnected = _remoteClient.Ping();
			}
			catch (Exception)
			{
				// ignored
			}

			Trace.WriteLine($"Leaving InitializeConnection : connected {bConnected}", "edRemoteWindowProxy");
			return bConnected;
		}

		/// <summary>
		/// Gathers every port at or above 666 used by TCP connections, TCP listeners or UDP
		/// listeners, then returns the first port counting up from 666 that is not in that list.
		/// For example, if 666 and 667 are in use, it returns 668.
		/// </summary>
		private int FindFreePort()
		{
			var startingPort = 666;
			var portArray = new List<int>();

			//Getting active tcp connection
			var properties = IPGlobalProperties.GetIPGlobalProperties();
			var connections = properties.GetActiveTcpConnections();
			portArray.AddRange(from n in connections
				where n.LocalEndPoint.Port >= startingPort
				select n.LocalEndPoint.Port);

			//getting active tcp listeners - WCF Service listening in Tcp
			var endPoints = properties.GetActiveTcpListeners();
			portArray.AddRange(from n in endPoints
				where n.Port >= startingPort
				select n.Port);

			//getting active UDP connection
			endPoints = properties.GetActiveUdpListeners();
			portArray.AddRange(from n in endPoints
				where n.Port >= startingPort
				select n.Port);
			portArray.Sort();

			for (var i = startingPort; i < UInt16.MaxValue; i++)
			{
				if (!portArray.Contains(i))
				{
					return i;
				}
			}

			// Reached only when every port from 666 to 65534 is taken.
			return startingPort;
		}

		/// <summary>
		/// Reads the InstallDir value from a nested current-user registry key. If the key or value
		/// is missing or empty, it falls back to the directory of the executing assembly.
		/// </summary>
		private string GetInstallDirectory()
		{
			var installPath = string.Empty;

			const string registryLocation = @"Software\SolidWorks\Applications\PDMWorks Enterprise\FileFmtMgr\";
			var key = Registry.CurrentUser.OpenSubKey(registryLocation);
			if (key != null)
			{
				key = key.OpenSubKey("WPFEdrawings");
				if (key != null)
				{
					installPath = key.GetValue("InstallDir")?.ToString();
					key.Close();
				}
			}

			if (string.IsNullOrEmpty(installPath))
			{
				installPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			}

			return installPath;
		}

		public void LaunchRemoteWindow(double x = 0, double y = 0, double width = 0, double height = 0)
		{
			Trace.WriteLine($"Entering LaunchRemoteWindow {x} {y} {width} {height}", "edRemoteWindowProxy");

			var executablePath = Process.GetCurrentProcess().MainModule.FileName;
			var installPath = GetInstallDirectory();

			// This is a second fallback, used only if the assembly directory also came back empty.
			if (string.IsNullOrEmpty(installPath))
			{
				installPath = Path.GetDirectoryName(executablePath);
			}

			var exePath = Path.Combine(installPath, "edRemoteWindow.exe");
			_port = FindFreePort();

			Trace.WriteLine("Opening remote window from " + exePath, "edRemoteWindowProxy");

			var pid = Process.GetCurrentProcess().Id;

			// For example, with port 667 and a 800×600 window at 10,20 the arguments are "-p 667
			// -s 10 20 800 600 -pid 1234", where 1234 is this process's id.
			var startInfo = new ProcessStartInfo(exePath)
			{
				WindowStyle = ProcessWindowStyle.Hidden, Arguments = $"-p {_port} -s {x} {y} {width} {height} -pid {pid}"
			};

			_remoteProcess = Process.Start(startInfo);
			// This blocks until the new process is waiting for input. It does not show that the
			// service endpoint is open; only InitializeConnection's ping does.
			_remoteProcess.WaitForInputIdle();
		}

		public void MinimizeRemoteWindow()
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering MinimizeRemoteWindow", "edRemoteWindowProxy");

			try
			{
				_remoteClient.MinimizeRemoteWindow();
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public void MoveRemoteWindow(double x, double y, double width, double height)
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering MoveRemoteWindow", "edRemoteWindowProxy");

			try
			{
				_remoteClient.MoveRemoteWindow(x, y, width, height);
			}
			catch (CommunicationObjectFaultedException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				// A faulted WCF channel cannot carry further calls, so a new one is built. This
				// catch precedes the CommunicationException one because the faulted exception
				// derives from it.
				InitializeConnection();
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public void OpenFile(string filePath, IntPtr parentPtr, bool closePrevious = true, bool read_only = false)
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering OpenFile", "edRemoteWindowProxy");

			try
			{
				// Only timeouts are caught here; other communication errors reach the caller.
				_remoteClient.OpenFile(filePath, parentPtr, closePrevious, read_only);
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public void OpenFileAndResize(string filePath, double x, double y, double width, double height, IntPtr parentPtr,
			bool closePrevious = true, bool read_only = false)
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering OpenFileAndResize", "edRemoteWindowProxy");

			try
			{
				_remoteClient.OpenFileAndResize(filePath, x, y, width, height, parentPtr, closePrevious, read_only);
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public void CloseFile(IntPtr parentPtr)
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering CloseFile", "edRemoteWindowProxy");

			try
			{
				_remoteClient.CloseFile(parentPtr);
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public bool Ping()
		{
			Trace.WriteLine("Entering Ping", "edRemoteWindowProxy");
			return _remoteClient.Ping();
		}

		public void RestoreRemoteWindow()
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering RestoreRemoteWindow", "edRemoteWindowProxy");

			try
			{
				_remoteClient.RestoreRemoteWindow();
			}
			catch (CommunicationObjectFaultedException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				InitializeConnection();
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}

		public bool SetWindowOwner(IntPtr parentPtr)
		{
			if (_remoteClient == null)
			{
				return false;
			}

			try
			{
				Trace.WriteLine("Entering SetWindowOwner", "edRemoteWindowProxy");
				// Any failure, not only communication errors, triggers a reconnect attempt and a
				// false result.
				return _remoteClient.SetWindowOwner(parentPtr);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				InitializeConnection();
			}

			return false;
		}

		public Point GetRemoteWindowOrigin()
		{
			if (_remoteClient == null)
			{
				return new Point(0, 0);
			}

			Trace.WriteLine("Entering GetRemoteWindowOrigin", "edRemoteWindowProxy");
			return _remoteClient.GetRemoteWindowOrigin();
		}

		public void ShowFullUi(bool show)
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering ShowFullUi", "edRemoteWindowProxy");

			try
			{
				_remoteClient.ShowFullUi(show);
			}
			catch (CommunicationObjectFaultedException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				InitializeConnection();
			}
		}

		public bool LoadSuccess()
		{
			try
			{
				// Returns false when no channel exists yet.
				return _remoteClient?.LoadSuccess() ?? false;
			}
			catch (CommunicationObjectFaultedException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				InitializeConnection();
				return false;
			}
			catch (ProtocolException e)
			{
				// ProtocolException also derives from CommunicationException, but it is logged
				// here without reconnecting.
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				return false;
			}
			catch (TimeoutException e)
			{
				Trace.WriteLine(e.ToString(), "timeout- edRemoteWindowProxy");
				return false;
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
				// Any other communication error also rebuilds the channel before reporting false.
				InitializeConnection();
				return false;
			}
		}

		public bool Loading()
		{
			return _remoteClient.Loading();
		}

		public double LoadingPercentage()
		{
			return _remoteClient.LoadingPercentage();
		}

		public void ResetUI()
		{
			if (_remoteClient == null)
			{
				return;
			}

			Trace.WriteLine("Entering ResetUI", "edRemoteWindowProxy");

			try
			{
				// CommunicationException also covers faulted channels, but here they are only
				// logged and no reconnect follows.
				_remoteClient.ResetUI();
			}
			catch (CommunicationException e)
			{
				Trace.WriteLine(e.ToString(), "edRemoteWindowProxy");
			}
		}
	}
}
