using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Forms;
using SolvoZa.Update;
using Application = System.Windows.Forms.Application;

namespace SolvoZa
{
	/// <summary>
	/// Entry point for host programs. It wires up error reporting, the splash screen, the about
	/// boxes and updates.
	/// </summary>
	public static class TorteTix
	{
		private static SplashForm _splash = null;
		private static AboutBox _aboutBox;
		// Typed object: Mono loads the type of every field, and WPF may be absent.
		private static object _wpfAboutBox;
		private static object _exceptionWindow;
		private static System.Timers.Timer _exceptionRepeatTimer;
		private static bool _exceptionThrown; // для того, чтобы в случае возникновения ошибки в EXCEPTION_FORM предоставть пользователю возможность продолжения работы и не завершать все приложение
		private static List<int> _assemblyResolveAppDomainIds;

		/// <summary>
		/// Признак того, что программа поддерживает обновление через сервис обновлений.
		/// </summary>
		public static bool IsPortable { get; private set; }

		/// <summary>
		/// Имя продукта, используемое как часть URL при подключении к сервису обновления.
		/// </summary>
		internal static string ProductName { get; private set; }

		/// <summary>
		/// Идентификатор установки продукта.
		/// </summary>
		/// <remarks>
		/// Применяется в программах 4-й версии.
		/// Для программ версий предыдущих может не указываться.
		/// </remarks>
		internal static string InstallationGuid { get; private set; }

		/// <summary>
		/// Информация о лицензии после авторизации пользователя
		/// </summary>
		public static string LicenseInfo { get; set; }

		/// <summary>
		/// Raised only when this assembly has no file location. A handler must supply a stream of
		/// its bytes, or GetAssemblyStream throws.
		/// </summary>
		public static event EventHandler<AssemblyStreamingEventArgs> AssemblyStreaming;

		/// <summary>
		/// An empty installationGuid marks the program as portable, so updates replace files
		/// instead of reinstalling. A non-empty value must parse as a GUID or ArgumentException is
		/// thrown.
		/// </summary>
		public static void UseUpdateService(string productName, string installationGuid = "")
		{
			if (string.IsNullOrEmpty(productName))
			{
				throw new ArgumentException("Должно быть указано имя продукта, используемое как часть URL при подключении к сервису обновления");
			}

			if (!string.IsNullOrEmpty(installationGuid) && !TryParseGuid(installationGuid))
			{
				throw new ArgumentException("Неверный формат идентификатора установки");
			}

			ProductName = productName;
			InstallationGuid = installationGuid;
			IsPortable = string.IsNullOrEmpty(installationGuid);

			RegisterAssemblyResolve();
		}

		private static bool TryParseGuid(string guid)
		{
			try
			{
				new Guid(guid);
			}
			catch
			{
				return false;
			}
			return true;
		}

		public static void Run<TForm>(params object[] args) where TForm : Form
		{
			Run<TForm>(false, args);
		}

		public static void RunWithSplash<TForm>(params object[] args) where TForm : Form
		{
			Run<TForm>(true, args);
		}

		/// <summary>
		/// The resolve handler is registered first so the embedded libraries can load before
		/// anything else needs them.
		/// </summary>
		private static void Run<TForm>(bool showSplash, object[] args) where TForm : Form
		{
			RegisterAssemblyResolve();

			AppDomain.CurrentDomain.UnhandledException += ShowExceptionReportDialog;
			Application.ThreadException += ShowExceptionReportDialog;
			// Covers the WPF dispatcher of the calling thread. Its errors are always reported as
			// terminating.
			Dispatcher.CurrentDispatcher.UnhandledException += ShowExceptionReportDialog;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			if (showSplash)
			{
				ShowSplashOnSeparateThread();
			}

			RunMainForm<TForm>(args);
		}

		/// <summary>
		/// For WPF programs. Call this before the app starts, because the splash is hooked to
		/// Startup.
		/// </summary>
		public static void Register(System.Windows.Application app, bool showSplash)
		{
			RegisterAssemblyResolve();

			AppDomain.CurrentDomain.UnhandledException += ShowWpfExceptionReportDialog;
			app.DispatcherUnhandledException += ShowWpfExceptionReportDialog;

			if (showSplash)
			{
				app.Startup += ShowSplash;
				app.Activated += CloseSplash;
			}
		}

		/// <summary>
		/// Устанавливает разрешение пространств имен, используемых TorteTix.dll. Необходимо при работе данной сборки в AppDomain
		/// </summary>
		public static void RegisterAssemblyResolve()
		{
			// Subscribes at most once per AppDomain, so the repeated calls from Run, Register and
			// the about boxes add no duplicate handlers.
			if (_assemblyResolveAppDomainIds == null)
				_assemblyResolveAppDomainIds = new List<int>();

			if (_assemblyResolveAppDomainIds.Contains(AppDomain.CurrentDomain.Id))
				return;

			AppDomain.CurrentDomain.AssemblyResolve += LoadEmbeddedAssemblies;
			_assemblyResolveAppDomainIds.Add(AppDomain.CurrentDomain.Id);
		}

		private static void ShowSplash(object sender, EventArgs e)
		{
			ShowSplashOnSeparateThread();
		}

		private static void ShowSplashOnSeparateThread()
		{
			// The splash gets its own message loop on a separate STA thread, so it stays live
			// while the main form is built. The UI culture is copied so its text matches.
			var culture = Thread.CurrentThread.CurrentUICulture;

			var shown = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				Thread.CurrentThread.CurrentUICulture = culture;
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);

				_splash = new SplashForm();
				_splash.Shown += (s, e) => shown.Set();
				Application.Run(_splash);
			});

			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// The caller builds its forms only after the splash is shown.
			shown.WaitOne();
		}

		/// <summary>
		/// Runs on the first activation only, then unsubscribes so later activations leave the
		/// splash alone.
		/// </summary>
		private static void CloseSplash(object sender, EventArgs e)
		{
			if (sender is Form form)
			{
				form.Activated -= CloseSplash;
				form.Activate();
			}
			else
			{
				ActivateWpfWindow(sender);
			}

			if (_splash != null)
			{
				try
				{
					// The form belongs to the splash thread, so closing is marshalled there
					// through Invoke.
					_splash.Invoke(new Action(_splash.CloseAndDispose));
				}
				catch (InvalidOperationException)
				{
					// игнорируем - возникает при некорректном хендле формы, такое возможно только при неккоректном использовании библиотеки TorteTix (2 поток не был определен и.т.д.)
				}

				_splash = null;
			}
		}

		// генерация этого метода в отдельном методе необходимо из-за особенностей JIT
		// если глубина стека недостаточна, JIT не скомпилит метод
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void ActivateWpfWindow(object sender)
		{
			if (sender is System.Windows.Application app)
			{
				app.Startup -= ShowSplash;
				app.Activated -= CloseSplash;

				app.MainWindow.Activate();
			}
		}

		private static void RunMainForm<TForm>(object[] args) where TForm : Form
		{
			// The args must match a public TForm constructor, or Activator throws.
			TForm mainForm = (TForm)Activator.CreateInstance(typeof(TForm), args);
			mainForm.Activated += CloseSplash;
			Application.Run(mainForm);
		}

		public static void ShowWpfAboutBox(Window owner)
		{
			RegisterAssemblyResolve();

			// One window is created and then reused on later calls.
			if (_wpfAboutBox == null)
				_wpfAboutBox = new WpfAboutBox();
			var aboutBox = (WpfAboutBox)_wpfAboutBox;

			if (owner != null)
			{
				var ownerHelper = new WindowInteropHelper(owner);
				var helper = new WindowInteropHelper(aboutBox);
				// The owner is set through native handles, so the dialog stays above the given
				// window.
				helper.Owner = ownerHelper.Handle;
			}

			aboutBox.ShowDialog();
			// ShowDialog blocks; the update choice made in the dialog is acted on after it closes.
			StartUpdate(aboutBox.UpdateRequest);
		}

		public static void ShowAboutBox()
		{
			RegisterAssemblyResolve();

			if (_aboutBox == null)
				_aboutBox = new AboutBox();

			_aboutBox.ShowDialog();
			StartUpdate(_aboutBox.UpdateRequest);
		}

		private static void StartUpdate(UpdateRequest request)
		{
			if (request == UpdateRequest.Immediate)
			{
				StartUpdateImmediate();
			}
			else if (request == UpdateRequest.Delayed)
			{
				// A delayed update runs only when the process exits, once however often it is chosen.
				AppDomain.CurrentDomain.ProcessExit -= StartUpdateDelayed;
				AppDomain.CurrentDomain.ProcessExit += StartUpdateDelayed;
			}
		}

		private static void StartUpdateImmediate()
		{
			if (IsPortable)
			{
				UpdateService.ReplaceFiles(true);
			}
			else
			{
				UpdateService.Reinstall();
			}
		}

		private static void StartUpdateDelayed(object sender, EventArgs e)
		{
			if (IsPortable)
			{
				UpdateService.ReplaceFiles(false);
			}
			else
			{
				UpdateService.Reinstall();
			}
		}

		/// <summary>
		/// Only these exact full names, version and token included, come from the deflated
		/// resources. Any other name returns null, so normal probing continues.
		/// </summary>
		private static Assembly LoadEmbeddedAssemblies(object sender, ResolveEventArgs e)
		{
			if (e.Name == "Mono.Cecil, Version=0.9.6.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756")
			{
				return Assembly.Load(EmbeddedResource.GetBytesDeflated("Mono.Cecil.deflated"));
			}
			if (e.Name == "ICSharpCode.SharpZipLib, Version=1.3.2.10, Culture=neutral, PublicKeyToken=1b03e6acf1164f73")
			{
				return Assembly.Load(EmbeddedResource.GetBytesDeflated("ICSharpCode.SharpZipLib.deflated"));
			}

			return null;
		}

		private static void ShowExceptionReportDialog(object sender, UnhandledExceptionEventArgs e)
		{
			// A second error within 100 ms of a dismissed report counts as terminating, so a
			// failing report cannot loop forever.
			ShowExceptionReportDialog((Exception)e.ExceptionObject, e.IsTerminating || _exceptionThrown);
		}

		private static void ShowExceptionReportDialog(object sender, ThreadExceptionEventArgs e)
		{
			ShowExceptionReportDialog(e.Exception, _exceptionThrown);
		}

		private static void ShowExceptionReportDialog(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			ShowExceptionReportDialog(e.Exception, true);
		}

		private static void ShowExceptionReportDialog(Exception exception, bool isTerminating)
		{
			var form = new ExceptionForm(exception, isTerminating);
			var result = form.ShowDialog();

			// Exits with code 1 when the error is terminating or the user cancels; Retry first
			// starts a new instance. Otherwise work continues and the 100 ms repeat window opens.
			if (isTerminating || result == DialogResult.Cancel)
			{
				if (result == DialogResult.Retry)
				{
					Restart();
				}

				Environment.Exit(1);
			}
			else
			{
				StartExceptionRepeatTimer();
			}
		}

		private static void StartExceptionRepeatTimer()
		{
			if (_exceptionRepeatTimer == null)
			{
				// One-shot timer: it clears _exceptionThrown 100 ms after each Start.
				_exceptionRepeatTimer = new System.Timers.Timer
				{
					AutoReset = false,
					Interval = 100
				};
				_exceptionRepeatTimer.Elapsed += ((s, e) => _exceptionThrown = false);
			}

			_exceptionThrown = true;
			_exceptionRepeatTimer.Start();
		}

		/// <summary>
		/// Отображает диалоговое окно с сообщением об исключении и
		/// предоставлением возможности уведомления разработчика программы.
		/// Метод следует вызывать только из главного потока.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		/// <remarks>
		/// <para>
		/// В Windows-приложениях не подходит, т.к. создает
		/// модальное окно без возможности управления родительской формой.
		/// </para>
		/// </remarks>
		private static void ShowWpfExceptionReportDialog(object sender, UnhandledExceptionEventArgs e)
		{
			ShowWpfExceptionReportDialog((Exception)e.ExceptionObject);
		}

		private static void ShowWpfExceptionReportDialog(object sender, DispatcherUnhandledExceptionEventArgs e)
		{
			// The report window is shown on the dispatcher's own thread.
			e.Dispatcher.Invoke(new Action<Exception>(ShowWpfExceptionReportDialog), e.Exception);
		}

		private static void ShowWpfExceptionReportDialog(Exception exception)
		{
			// Only one report window ever opens. Exceptions raised while it is open are ignored,
			// and the process exits afterwards, so the field is never reset.
			if (_exceptionWindow != null)
			{
				return;
			}

			var exceptionWindow = new WpfExceptionWindow { Exception = exception };
			_exceptionWindow = exceptionWindow;
			exceptionWindow.ShowDialog();

			if (exceptionWindow.Restart)
			{
				Restart();
			}

			Environment.Exit(1);
		}

		private static void Restart()
		{
			var assembly = Assembly.GetEntryAssembly();
			// A new process is started from the entry assembly's file. The caller exits right
			// after.
			Process.Start(assembly.Location);
		}

		/// <summary>
		///   Получить поток с кодом текущей исполняемой сборки
		/// </summary>
		/// <returns></returns>
		internal static Stream GetAssemblyStream()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();

			// FileShare.ReadWrite lets the file open even while another handle has it open for
			// writing.
			if (!string.IsNullOrEmpty(assembly.Location))
			{
				return new FileStream(assembly.Location, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}

			var e = new AssemblyStreamingEventArgs { Stream = null };
			OnAssemblyStreaming(e);

			if (e.Stream == null)
			{
				throw new InvalidOperationException("Не удалось создать поток для копирования сборки TorteTix.dll");
			}

			return e.Stream;
		}

		private static void OnAssemblyStreaming(AssemblyStreamingEventArgs e)
		{
			AssemblyStreaming?.Invoke(null, e);
		}
	}
}
