/*
 * Shows one Windows toast notification and keeps the process alive only until that toast is
 * settled. The constructor reads an install directory from the registry, requires OS version 6.2
 * or later, and binds a COM app-visibility object to the window's monitor. It then turns the
 * command line into the toast's text lines and shows the toast only while the launcher or an app
 * is visible on that monitor. Toast events end the process, except a timeout, which re-shows the
 * toast silently while that visibility still holds. A click in the callback mode also sends the
 * stored hash over a named pipe.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.UI.Notifications;
using System.IO.Pipes;
using System.Diagnostics;
using ToastWin8ZA.Properties;
using ZADotNetStreamString;

namespace ToastWin8ZA
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Application user model ID under which every toast notifier is created.
		/// </summary>
		const string APP_ID = "WeldeVel.EvnoNia";
		/// <summary>
		/// Makes MonitorFromWindow return the primary monitor when the handle matches no monitor.
		/// </summary>
		const int MONITOR_DEFAULTTOPRIMARY = 1;
		ToastNotifier Notifier = null;
		ToastNotification Toast = null;

		/// <summary>
		/// Joined directly to the image file name in ShowToast, so the stored directory is expected
		/// to end with a separator.
		/// </summary>
		string InstalledPath = null;
		/// <summary>
		/// After CheckArgs, indices 1 and 2 hold the toast's second and third text lines; ShowToast
		/// never reads index 0.
		/// </summary>
		public string[] Args { get; set; }
		public bool IsTE { get; set; }
		public string MD5 { get; set; }

		public enum HRESULT : long
		{
			S_FALSE = 0x0001,
			S_OK = 0x0000,
			E_INVALIDARG = 0x80070057,
			E_OUTOFMEMORY = 0x8007000E
		}

		/// <summary>
		/// Declared as IUnknown-based, so the methods must stay in this order to match the COM
		/// vtable.
		/// </summary>
		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("2246EA2D-CAEA-4444-A3C4-6DE827E44313")]
		public interface IAppVisibility
		{
			HRESULT GetAppVisibilityOnMonitor([In] IntPtr hMonitor, out MONITOR_APP_VISIBILITY pMode);

			HRESULT IsLauncherVisible(out bool pfVisible);

			HRESULT Advise([In] IAppVisibilityEvents pCallback, out int pdwCookie);

			HRESULT Unadvise([In] int dwCookie);
		}

		[ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6584CE6B-7D82-49C2-89C9-C6BC02BA8C38")]
		public interface IAppVisibilityEvents
		{
			HRESULT AppVisibilityOnMonitorChanged([In] IntPtr hMonitor, [In] MONITOR_APP_VISIBILITY previousMode, [In] MONITOR_APP_VISIBILITY currentMode);

			HRESULT LauncherVisibilityChange([In] bool currentVisibleState);
		}

		public enum MONITOR_APP_VISIBILITY
		{
			MAV_UNKNOWN = 0,
			MAV_NO_APP_VISIBLE = 1,
			MAV_APP_VISIBLE = 2
		}

		Type tIAppVisibility;
		IAppVisibility appVisibility;
		IntPtr hMonitor;

		[DllImport("user32.dll", ExactSpelling = true)]
		public static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

		/// <summary>
		/// Each failed check exits with code 0; the catch logs and does not rethrow, so any failing
		/// step leaves no toast shown.
		/// </summary>
		public MainWindow()
		{
			try
			{
				InitializeComponent();

				InstalledPath = GetInstalledPath();
				if (string.IsNullOrEmpty(InstalledPath))
				{
					Log("MainWindow:  empty install path");
					Environment.Exit(0);
				}

				if (!IsWindows8())
				{
					Log("MainWindow:  Windows version not supported");
					Environment.Exit(0);
				}

				// Must run before CheckArgs and IsMetroVisible, which both rely on the fields it
				// fills or on exiting early.
				SetAppVisibility();

				CheckArgs();

				if (!IsMetroVisible())
				{
					Log("MainWindow:  inapplicable Metro mode");
					Environment.Exit(0);
				}

				// Only the first showing has sound; re-shows after a timeout pass false.
				ShowToast(true);
			}
			catch (Exception ex)
			{
				Log("MainWindow:  exception=" + ex.ToString());
			}
		}

		/// <summary>
		/// Args[0] is the executable path, so two or fewer elements means at most one user
		/// argument. "&lt;TE_CallBack&gt;" needs five elements: hash, line two, line three. Any
		/// other first argument is a language and a type: "en" and "Alert" look up resources
		/// "EN_Alert1" and "EN_Alert2".
		/// </summary>
		private void CheckArgs()
		{
			IsTE = false;
			MD5 = "";
			Args = Environment.GetCommandLineArgs();

			//  No values have been sent by command line
			if (Args.Length <= 2)
			{
				SetDefaultValues();
			}
			else
			{
				//  Near memory hacking treatment.
				foreach (var item in Args)
				{
					// Any element over 100 characters, including the executable path, ends the
					// process.
					if (item.Length > 100)
					{
						Environment.Exit(0);
					}
				}

				if (Args[1].Equals("<TE_CallBack>"))
				{
					SetArgsForTE();
				}
				else
				{
					if (Args[1].Equals("<TE>"))
					{
						// Literal text is shifted into place; IsTE stays false, so clicking sends
						// nothing.
						Args[1] = Args[2];
						Args[2] = Args[3];
					}
					else
					{
						string language = Args[1].ToUpper();
						string type = Args[2];

						var res = Properties.Resources.ResourceManager;
						Args[1] = res.GetString(string.Format("{0}_{1}1", language, type));
						Args[2] = res.GetString(string.Format("{0}_{1}2", language, type));
						if(Args[1] == null || Args[2] == null)
						{
							// A missing resource for either line drops both and uses the defaults.
							SetDefaultValues();
						}
					}
				}
			}
		}

		private void SetDefaultValues()
		{
			Args = new string[3];
			Args[0] = "WeldeVel EvnoNia";
			Args[1] = "";
			Args[2] = "Click for more information";
		}

		private void SetArgsForTE()
		{
			IsTE = true;
			MD5 = Args[2];
			Args[1] = Args[3];
			Args[2] = Args[4];
		}

		/// <summary>
		/// 6.2 is the first accepted version; any major version above 6 also passes.
		/// </summary>
		private bool IsWindows8()
		{
			OperatingSystem osVersion = Environment.OSVersion;

			return osVersion.Platform == PlatformID.Win32NT &&
				(osVersion.Version.Major > 6 ||
				(osVersion.Version.Major == 6 && osVersion.Version.Minor >= 2));
		}

		/// <summary>
		/// Query installation path in system registry
		/// </summary>
		private string GetInstalledPath()
		{
			// Yields null when the key is missing, which makes the constructor exit.
			return (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\ElteTec\EvnoNia", "InstallDirectory", null);
		}

		/// <summary>
		/// Send data via pipe to threat emulation
		/// </summary>
		private void SendPipeToThreatEmulation(string text)
		{
			NamedPipeClientStream pipeStream = new NamedPipeClientStream(".", "ThreatEmulationPipe", PipeDirection.InOut, PipeOptions.None, System.Security.Principal.TokenImpersonationLevel.Impersonation);

			bool bConnected = false;
			int nTries = 0;
			// At most two 15-second attempts; exceptions other than a timeout propagate to the
			// caller.
			while ((!bConnected) && (nTries < 2))
			{
				// Trying to connect to server within a dedicated time frame (15 sec)
				try
				{
					pipeStream.Connect(15000);
					bConnected = true;
				}
				catch (TimeoutException)
				{
					nTries++;
				}
			}

			//If connection established then start communicating
			if (bConnected)
			{
				StreamString strmCommunicate = new StreamString(pipeStream);
				// The text is written only after the server first sends this exact handshake
				// string.
				if (strmCommunicate.ReadString() == "{E05951AE-422B-4e96-8FF5-CBCEF49C0E5F}")
				{
					strmCommunicate.WriteString(text);
				}
			}

			pipeStream.Dispose();
		}

		private void Log(string Message)
		{
			Trace.WriteLine("[ZAToast] " + Message);
		}

		/// <summary>
		/// The template has one image and several text elements; the first text is fixed and
		/// element i takes Args[i].
		/// </summary>
		private void ShowToast(bool audioEnabled)
		{
			Log("ShowToast");

			//  Build toast XML
			Windows.Data.Xml.Dom.XmlDocument toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastImageAndText04);
			var toastTextElements = toastXml.GetElementsByTagName("text");
			toastTextElements[0].AppendChild(toastXml.CreateTextNode("WeldeVel EvnoNia"));
			for (int i = 1; i < toastTextElements.Length; i++)
			{
				toastTextElements[i].AppendChild(toastXml.CreateTextNode(Args[i]));
			}

			//  Add image
			var imagePath = "file:///" + Path.GetFullPath(InstalledPath + "za.png");
			var imageElements = toastXml.GetElementsByTagName("image");
			imageElements[0].Attributes.GetNamedItem("src").NodeValue = imagePath;

			// A silent audio element is added to the toast root, so re-shown toasts make no sound.
			if (!audioEnabled)
			{
				Windows.Data.Xml.Dom.IXmlNode toastNode = toastXml.SelectSingleNode("/toast");
				Windows.Data.Xml.Dom.XmlElement audio = toastXml.CreateElement("audio");
				audio.SetAttribute("silent", "true");
				toastNode.AppendChild(audio);
			}

			//  Create new timeout toast
			Toast = new ToastNotification(toastXml);

			//  Adding event handling for clicking the toast
			Toast.Activated += ToastClicked;
			Toast.Dismissed += ToastDismissed;
			Toast.Failed += ToastFailed;

			// A new notifier is created on every call, including re-shows.
			Notifier = ToastNotificationManager.CreateToastNotifier(APP_ID);
			Notifier.Show(Toast);
		}

		private void ToastFailed(ToastNotification sender, object e)
		{
			Environment.Exit(0);
		}

		private void ToastClicked(ToastNotification sender, object e)
		{
			//  Send beacon click info
			if (IsTE)
			{
				SendPipeToThreatEmulation("<Toast>;<Analyze>;" + MD5);
			}

			Environment.Exit(0);
		}

		/// <summary>
		/// A timeout loops back to a silent re-show while visibility holds; every other reason
		/// exits.
		/// </summary>
		private void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
		{
			switch (e.Reason)
			{
				case ToastDismissalReason.TimedOut:
					if (IsMetroVisible())
					{
						ShowToast(false);
					}
					else
					{
						Environment.Exit(0);
					}
					break;

				case ToastDismissalReason.UserCanceled:
					Environment.Exit(0);
					break;

				case ToastDismissalReason.ApplicationHidden:
				default:
					Environment.Exit(0);
					break;
			}
		}

		/// <summary>
		/// Exceptions are logged and rethrown, so the constructor's catch stops startup before any
		/// toast.
		/// </summary>
		private void SetAppVisibility()
		{
			try
			{
				tIAppVisibility = Type.GetTypeFromCLSID(new Guid("7E5FE3D9-985F-4908-91F9-EE19F9FD1514"));
				appVisibility = (IAppVisibility)Activator.CreateInstance(tIAppVisibility);
				hMonitor = GetHMonitor();
			}
			catch (Exception ex)
			{
				Log("SetAppVisibility:  exception=" + ex.ToString());

				throw ex;
			}
		}

		private IntPtr GetHMonitor()
		{
			// Runs from the constructor, before the window is shown, when the handle can still be
			// zero; the flag then still yields the primary monitor.
			Window window = Window.GetWindow(this);
			var interopHelper = new System.Windows.Interop.WindowInteropHelper(window);

			IntPtr handle = interopHelper.Handle;
			return MonitorFromWindow(handle, MONITOR_DEFAULTTOPRIMARY);
		}

		/// <summary>
		/// A failure of either COM query, or any exception, counts as not visible, which makes both
		/// callers exit.
		/// </summary>
		private bool IsMetroVisible()
		{
			try
			{
				bool launcherVisible;
				MONITOR_APP_VISIBILITY currentmode;
				bool errorFlag = false;

				if (HRESULT.S_OK != appVisibility.IsLauncherVisible(out launcherVisible))
				{
					errorFlag = true;
				}

				if (HRESULT.S_OK != appVisibility.GetAppVisibilityOnMonitor(hMonitor, out currentmode))
				{
					errorFlag = true;
				}

				if (errorFlag)
				{
					return false;
				}

				return launcherVisible || (currentmode == MONITOR_APP_VISIBILITY.MAV_APP_VISIBLE);
			}
			catch (Exception ex)
			{
				Log("IsMetroVisible:  exception=" + ex.ToString());

				return false;
			}
		}
	}
}
