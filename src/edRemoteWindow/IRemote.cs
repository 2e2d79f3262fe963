/*
 * Defines the WCF service contract that a separate window process exposes and a client calls
 * across processes. It covers a liveness check, opening and closing files against a parent window
 * handle, moving, minimizing, restoring and closing the window, and polling load progress.
 */
using System;
using System.Windows;
using System.ServiceModel;

namespace edRemoteWindow
{
	/// <summary>
	/// Client and service must share this contract and its namespace, or their messages will not
	/// match.
	/// </summary>
	[ServiceContract(Namespace = "http://sw.eDrawings.Remote")]
	public interface IRemote
	{
		[OperationContract]
		bool Ping();

		[OperationContract]
		bool LoadSuccess();

		[OperationContract]
		void OpenFile(string filePath, IntPtr parentPtr, bool closePrevious = true, bool read_only = false);

		[OperationContract]
		void OpenFileAndResize(
			string filePath, double x, double y, double width, double height,
			IntPtr parentPtr, bool closePrevious = true, bool read_only = false
		);

		[OperationContract]
		void CloseFile(IntPtr parentPtr);

		[OperationContract]
		bool SetWindowOwner(IntPtr parentPtr);

		[OperationContract]
		void MoveRemoteWindow(double x, double y, double width, double height);

		[OperationContract]
		void MinimizeRemoteWindow();

		[OperationContract]
		void RestoreRemoteWindow();

		[OperationContract]
		void CloseRemoteWindow();

		[OperationContract]
		Point GetRemoteWindowOrigin();

		[OperationContract]
		void ShowFullUi(bool show);

		[OperationContract]
		bool Loading();

		[OperationContract]
		double LoadingPercentage();

		[OperationContract]
		void ResetUI();
	}
}
