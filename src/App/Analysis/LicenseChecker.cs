using System;
using CLRTools;

namespace App.Analysis
{
	/// <summary>
	/// Starts the license management helper process and
	/// checks out the licenses through it
	/// </summary>
	internal class LicenseChecker : IDisposable
	{
		private System.Diagnostics.Process proc = null;
		private const string DMS_PATH = "adlmutil.exe";
		private const string USR_PARAM = "-p ";

		public LicenseChecker()
		{
		}

		/// <summary>
		/// Send events back to the license manager process
		/// </summary>
		/// <remarks>
		/// Registered in the external process, so can be preserved
		/// </remarks>
		private static uint ProcessCheckingOutLicenses = NativeMethods.RegisterWindowMessage(KryptonRes.Properties.Resources.EventDMSExe_ProcessCheckedOutLicenses);
		/// <summary>
		/// Send events back to the license manager process
		/// </summary>
		/// <remarks>
		/// Registered in the external process, so can be preserved
		/// </remarks>
		private static uint ReleaseLicenses = NativeMethods.RegisterWindowMessage(KryptonRes.Properties.Resources.EventDMSExeReleaseLicenses);
		private const UInt32 timeout = 30;
		private IntPtr mDMSHandle = IntPtr.Zero;
		private IntPtr mKryptonHandle = IntPtr.Zero;
		private void SpawnDMS()
		{

		}

		private void StartSession()
		{
			bool sessionStarted = false;
			try
			{
				Launch_DMS();
				mDMSHandle = GetDMSHandle();

				NativeMethods.ShowWindow(mDMSHandle, 0/*SW_HIDE*/);

				IntPtr succeeded = NativeMethods.SendMessage(mDMSHandle, ProcessCheckingOutLicenses,
					mKryptonHandle, IntPtr.Zero);

				if (succeeded.ToInt32() > 0)
				{
					sessionStarted = true;
				}
			}
			catch (Exception e)
			{
				System.Diagnostics.Trace.WriteLine("Failed to start license managemnt host process", e.Message);
			}

			if (sessionStarted)
				return;

			StopHelper();
			throw new System.ComponentModel.LicenseException(typeof(SimulationDfmService), this, KryptonRes.Properties.Resources.NoLicense);
		}

		public void Start()
		{
			SpawnDMS();
			StartSession();
		}

		public void StopHelper()
		{
			if (proc != null)
			{
				IntPtr succeeded = NativeMethods.SendMessage(mDMSHandle, ReleaseLicenses, IntPtr.Zero, IntPtr.Zero);

				proc.Close();
				proc.Dispose();
				proc = null;
			}
		}

		~LicenseChecker()
		{
			ReleaseResources();
		}

		public void Dispose()
		{
			ReleaseResources();
			System.GC.SuppressFinalize(this);
		}

		protected virtual void ReleaseResources()
		{
			StopHelper();
			mDMSHandle = IntPtr.Zero;
		}

		private void Launch_DMS()
		{
			// Get handle to this process's main window
			System.Diagnostics.Process curProc = System.Diagnostics.Process.GetCurrentProcess();
			mKryptonHandle = curProc.MainWindowHandle;

			// Get our process ID so we can send it to our programn manager			
			string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetAssembly(GetType()).Location);
			proc = new System.Diagnostics.Process();
			proc.StartInfo.FileName = System.IO.Path.Combine(path, DMS_PATH);
			proc.StartInfo.Arguments = USR_PARAM + curProc.Id.ToString();
			try
			{
				if (proc.Start())
				{
					proc.WaitForInputIdle(10000);
					return;
				}
			}
			catch { }

			throw new System.InvalidOperationException();
		}

		private IntPtr GetDMSHandle()
		{
			IntPtr aDMSHandle = NativeMethods.FindWindow(null, null); // best guess
																	  // this loop is needed because same window name sometimes created by krypton's process
			do
			{
				if (NativeMethods.GetParent(aDMSHandle) == IntPtr.Zero)
				{
					uint pid = 0;
					uint tid = NativeMethods.GetWindowThreadProcessId(aDMSHandle, ref pid);
					if (pid == proc.Id)
					{
						if (NativeMethods.GetWindowClassName(aDMSHandle) == KryptonRes.Properties.Resources.EventExpFormMain)
						{
							return aDMSHandle;
						}
					}
				}
				aDMSHandle = NativeMethods.GetWindow(aDMSHandle, (uint)NativeMethods.GetWindowCmd.GW_HWNDNEXT);
			} while (aDMSHandle != IntPtr.Zero);

			return IntPtr.Zero;
		}
	}
}
