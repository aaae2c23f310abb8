/*
 * Tests the self-update path end to end: the in-process Updater replacing, restoring or rejecting
 * an application folder, the written updater executable, and UpdateService checking a local HTTP
 * server and downloading. Each test builds throwaway folders under random temp paths, and names
 * derived from a GUID keep result and log files apart. Helpers serialize UpdateDetails, run the
 * updater and read back the UpdateResult that the updater writes to PathManager's result path for
 * the executable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using SolvoZa.Properties;
using SolvoZa.Update;
using Xunit;

namespace SolvoZa.Tests
{
	public class UpdateTests
	{
		public UpdateTests()
		{
			// xUnit builds a new instance for each test, so the resolver is registered before
			// every test.
			TorteTix.RegisterAssemblyResolve();
		}

		static string NewFolder()
		{
			string path = PathManager.GetRandomTempPath();
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// An application folder with App*.exe and old.txt, both reading "old".
		/// </summary>
		static string NewApplication()
		{
			string folder = NewFolder();
			string executable = Path.Combine(folder, "App" + Guid.NewGuid().ToString("N") + ".exe");
			File.WriteAllText(executable, "old");
			File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
			return executable;
		}

		/// <summary>
		/// Runs the updater in this process for an application whose process has already exited.
		/// </summary>
		static UpdateResult Update(string executable, string updateFilePath, int processId = int.MaxValue)
		{
			// The details file takes the executable's base name, which differs per application
			// because of its GUID.
			string detailsPath = Path.Combine(NewFolder(), Path.GetFileNameWithoutExtension(executable) + ".xml");
			UpdateDetailsSerializer.Serialize(detailsPath, new UpdateDetails
			{
				ExecutablePath = executable,
				ProcessId = processId,
				UpdateFilePath = updateFilePath,
				Files = Directory.GetFiles(Path.GetDirectoryName(executable)).OrderBy(x => x).ToArray(),
				OldVersion = "1.0.0.0"
			});

			Updater.Update(detailsPath);

			return UpdateDetailsSerializer.Deserialize(PathManager.GetUpdateResultPath(executable)).Result;
		}

		[Fact]
		public void UpdateReplacesTheApplicationFilesAndWritesSuccess()
		{
			string executable = NewApplication();
			string newVersion = NewFolder();
			// The update holds only the executable, so old.txt, missing from it, must be gone
			// afterwards.
			File.WriteAllText(Path.Combine(newVersion, Path.GetFileName(executable)), "new");
			string zip = Path.Combine(NewFolder(), "update.zip");
			ZipFile.CreateFromDirectory(newVersion, zip);

			Assert.Equal(UpdateResult.Success, Update(executable, zip));

			Assert.Equal("new", File.ReadAllText(executable));
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(executable), "old.txt")));
		}

		static void Chattr(string change, string path)
		{
			// The immutable attribute makes deletion fail; a nonzero exit fails the test before
			// the updater runs.
			var chattr = Process.Start("chattr", change + " \"" + path + "\"");
			chattr.WaitForExit();
			Assert.Equal(0, chattr.ExitCode);
		}

		[Fact]
		public void AFailedUpdateRestoresTheOldFilesAndWritesError()
		{
			string executable = NewApplication();
			string zip = Path.Combine(NewFolder(), "update.zip");
			// Unreadable as an archive, so extraction fails and the old files must come back.
			File.WriteAllText(zip, "not a zip");

			Assert.Equal(UpdateResult.Error, Update(executable, zip));

			Assert.Equal("old", File.ReadAllText(executable));
			Assert.Equal("old", File.ReadAllText(Path.Combine(Path.GetDirectoryName(executable), "old.txt")));

			// The last file cannot be deleted, as a locked file can't on Windows: the ones deleted before it come back.
			executable = NewApplication();
			string locked = Path.Combine(Path.GetDirectoryName(executable), "z.txt");
			File.WriteAllText(locked, "old");
			Chattr("+i", locked);
			try
			{
				Assert.Equal(UpdateResult.Error, Update(executable, zip));
			}
			finally
			{
				// Cleared in finally so the file does not stay undeletable if the assertion fails.
				Chattr("-i", locked);
			}

			Assert.Equal("old", File.ReadAllText(executable));
			Assert.Equal("old", File.ReadAllText(Path.Combine(Path.GetDirectoryName(executable), "old.txt")));
		}

		[Fact]
		public void DetailsWithAFieldMissingWriteErrorAndLogWhy()
		{
			string executable = NewApplication();

			// A process id of 0 counts as missing, so the updater stops before touching any file.
			Assert.Equal(UpdateResult.Error, Update(executable, "update.zip", 0));

			Assert.Contains(UpdateLog.ReadMessages(), x => x.EndsWith(Localization.UpdaterDetailsProcessIdMissing));
			Assert.Equal("old", File.ReadAllText(executable));
		}

		[Fact]
		public void TheWrittenUpdaterExecutableRunsUpdaterMain()
		{
			string updater = Path.Combine(NewFolder(), "TorteTix.Updater.exe");
			UpdateService.WriteUpdater(updater);
			string executable = NewApplication();
			string detailsPath = Path.Combine(NewFolder(), "UpdaterMainTest.xml");
			// Only ExecutablePath is set, so the separate process must write Error for that
			// executable.
			UpdateDetailsSerializer.Serialize(detailsPath, new UpdateDetails { ExecutablePath = executable });

			Process.Start(updater, "\"" + detailsPath + "\"").WaitForExit();

			Assert.Equal(UpdateResult.Error, UpdateDetailsSerializer.Deserialize(PathManager.GetUpdateResultPath(executable)).Result);

			// Details that can't be read: the updater logs why and ends without a crash.
			string unreadable = Path.Combine(NewFolder(), "Unreadable" + Guid.NewGuid().ToString("N") + ".xml");
			File.WriteAllText(unreadable, "not xml");
			var process = Process.Start(updater, "\"" + unreadable + "\"");
			process.WaitForExit();

			Assert.Equal(0, process.ExitCode);
			// Points UpdateLog at the name of the unreadable details file, so that file's log is
			// the one read.
			PathManager.DetailsAndLogFileName = Path.GetFileNameWithoutExtension(unreadable);
			Assert.Contains(UpdateLog.ReadMessages(), x => x.Contains(Localization.UpdaterFailedToParseDetails));
		}

		/// <summary>
		/// Serves the given paths on 127.0.0.1 over HTTP; any other path gets 404.
		/// </summary>
		sealed class UpdateServer : IDisposable
		{
			readonly HttpListener _listener = new HttpListener();
			public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

			public UpdateServer()
			{
				// Binding to port 0 lets the system choose a free port, which is then released and
				// reused for the listener.
				var free = new TcpListener(IPAddress.Loopback, 0);
				free.Start();
				int port = ((IPEndPoint)free.LocalEndpoint).Port;
				free.Stop();
				_listener.Prefixes.Add($"http://127.0.0.1:{port}/");
				_listener.Start();
				// The update service reads its base address from this variable, so checks go to
				// this server.
				Environment.SetEnvironmentVariable("TORTETIX_UPDATE_URL", $"http://127.0.0.1:{port}/");
				Task.Run(() => Serve());
			}

			void Serve()
			{
				while (_listener.IsListening)
				{
					var context = _listener.GetContext();
					// Keys are absolute paths such as /Product/update.xml; anything else gets an
					// empty 404.
					if (Files.TryGetValue(context.Request.Url.AbsolutePath, out string content))
					{
						var bytes = Encoding.UTF8.GetBytes(content);
						context.Response.OutputStream.Write(bytes, 0, bytes.Length);
					}
					else
						context.Response.StatusCode = 404;
					context.Response.Close();
				}
			}

			public void Dispose() => _listener.Close();
		}

		static void ResetUpdateService()
		{
			// No other test may see a completed download: the about box would apply it at exit.
			typeof(UpdateService).GetProperty("State").SetValue(null, UpdateServiceState.Default);
		}

		static UpdateServiceState Check(string productName)
		{
			// The one-argument form makes the program portable, so a finished download ends in
			// DownloadCompletePortable.
			TorteTix.UseUpdateService(productName);
			UpdateService.CheckForUpdates().Wait();
			return UpdateService.State;
		}

		[Fact]
		public void CheckReachesUpToDateServerErrorAndDownloadComplete()
		{
			PathManager.DetailsAndLogFileName = "CheckTest" + Guid.NewGuid().ToString("N");
			string zip = "Newer" + Guid.NewGuid().ToString("N") + ".zip";
			using (var server = new UpdateServer())
			{
				// The served version equals the running one, so no download is needed.
				server.Files["/Current/update.xml"] = $"<update version=\"{AssemblyInfo.Version}\" zip=\"current.zip\"/>";
				// A portable program needs a zip; offering only an msi is a server error logged as
				// a missing zip.
				server.Files["/NoZip/update.xml"] = "<update version=\"999.0\" msi=\"newer.msi\"/>";
				// The zip is listed but never served, so its download gets 404 and fails.
				server.Files["/Lost/update.xml"] = "<update version=\"999.0\" zip=\"lost.zip\"/>";
				server.Files["/Newer/update.xml"] = $"<update version=\"999.0\" zip=\"{zip}\"/>";
				server.Files["/Newer/" + zip] = "zip content";

				Assert.Equal(UpdateServiceState.UpdateNotNeeded, Check("Current"));
				// No file is served for this product, so fetching its update.xml fails with 404.
				Assert.Equal(UpdateServiceState.ServerError, Check("Unknown"));
				Assert.Equal(UpdateServiceState.ServerError, Check("NoZip"));
				Assert.Contains(UpdateLog.ReadMessages(), x => x.EndsWith(Localization.UpdateServiceMissingZip));
				Assert.Equal(UpdateServiceState.DownloadFailed, Check("Lost"));
				Assert.Equal(UpdateServiceState.DownloadCompletePortable, Check("Newer"));
				// The download lands in the temp folder under the name given in update.xml.
				Assert.Equal("zip content", File.ReadAllText(Path.Combine(Path.GetTempPath(), zip)));

				// Reset leaves a completed download in place; only the reflection reset clears it.
				UpdateService.Reset();
				Assert.Equal(UpdateServiceState.DownloadCompletePortable, UpdateService.State);
			}
			ResetUpdateService();
		}

		[Fact]
		public void AnInstalledProgramsAboutBoxDownloadsTheMsiAndItsSecondClickRunsMsiexec()
		{
			string stubs = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "../../../../../stubs"));
			// Putting the stubs first makes the about box's msiexec call run the stub, which
			// writes its arguments to MSIEXEC_LOG.
			Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			string log = Path.Combine(NewFolder(), "msiexec.log");
			Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
			string msi = "Newer" + Guid.NewGuid().ToString("N") + ".msi";

			using (var server = new UpdateServer())
			{
				server.Files["/Installed/update.xml"] = $"<update version=\"999.0\" zip=\"newer.zip\" msi=\"{msi}\"/>";
				server.Files["/Installed/" + msi] = "msi";
				// A GUID marks the program installed, so the msi is downloaded instead of the zip.
				TorteTix.UseUpdateService("Installed", Guid.NewGuid().ToString());
				// OnLinkClicked is protected, so a click is simulated by invoking it through
				// reflection.
				var click = typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
				int clicks = 0;

				Ui.Poll(() =>
				{
					var box = Application.OpenForms.OfType<AboutBox>().FirstOrDefault(x => x.Visible);
					// The first click starts the download; the second waits until the label shows
					// the installed download as complete, and polling stops after it.
					if (box == null || clicks == 1 && Ui.Find<Label>(box, "updateStateLabel").Text != Localization.UpdateServiceStateDownloadCompleteInstalled)
						return false;
					var link = Ui.Find<LinkLabel>(box, "updateLinkLabel");
					click.Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
					return ++clicks == 2;
				});
				// The box runs on this thread, so the polling timer ticks while it is open.
				TorteTix.ShowAboutBox();
			}
			ResetUpdateService();
			// Shown again and closed, the box requests no second reinstall.
			AboutBox shown = null;
			Ui.Poll(() =>
			{
				shown = Application.OpenForms.OfType<AboutBox>().FirstOrDefault(x => x.Visible);
				shown?.Close();
				return shown != null;
			});
			TorteTix.ShowAboutBox();
			// The box was closed without any click, so it must request nothing.
			Assert.Equal(UpdateRequest.None, shown.UpdateRequest);

			// The shell makes the file before it writes the line.
			for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).EndsWith("\n")); i++)
				System.Threading.Thread.Sleep(100);
			// Expected: "/i" followed by the msi's full temp path.
			Assert.Equal("/i " + Path.Combine(Path.GetTempPath(), msi), File.ReadAllText(log).Trim());
		}
	}
}
