/*
 * Tests the about box through the shown form and through its view model. The first test logs two
 * messages, sets a licence, and polls for the visible box while ShowAboutBox runs its modal
 * dialog, reading the label, text box and list before it closes the box. A dynamic assembly is
 * defined first, so the assemblies list must handle one with no file. The second test checks that
 * copied log items are ordered by index.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using SolvoZa.Update;
using SolvoZa.ViewModel;
using Xunit;

namespace SolvoZa.Tests
{
	public class AboutBoxTests
	{
		// As the program does before any of its forms, so Mono.Cecil loads from its resource.
		public AboutBoxTests()
		{
			TorteTix.RegisterAssemblyResolve();
		}

		[Fact]
		public void ShowAboutBoxShowsVersionLicenceComponentsAndTheUpdateLog()
		{
			// A fresh log name keeps messages from other runs out of the expected list.
			PathManager.DetailsAndLogFileName = "AboutBoxTest" + Guid.NewGuid().ToString("N");
			// An assembly made at run time has no file to read.
			AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dynamic"), System.Reflection.Emit.AssemblyBuilderAccess.Run);
			UpdateLog.LogMessage("first");
			UpdateLog.LogMessage("second");
			TorteTix.LicenseInfo = "Licensed to the tests";
			string version = null, info = null, log = null;

			Ui.Poll(() =>
			{
				var box = Application.OpenForms.OfType<AboutBox>().FirstOrDefault(x => x.Visible);
				if (box == null)
					return false;
				version = Ui.Find<Label>(box, "versionLabel").Text;
				info = Ui.Find<TextBox>(box, "infoTextBox").Text;
				// Each message is its time, a line break and its text; taking the second part and
				// expecting second|first shows the list is newest first.
				log = string.Join("|", Ui.Find<ListBox>(box, "logListBox").Items.Cast<LogItem>().Select(x => x.Message.Split('\n')[1]));
				box.Close();
				return true;
			});
			TorteTix.ShowAboutBox();

			Assert.StartsWith($"Version: {AssemblyInfo.Version} (", version);
			Assert.Contains("Licenses:\r\nLicensed to the tests", info);
			Assert.Contains("Mono.Cecil (0.9.6.0, Copyright © 2008 - 2015 Jb Evain)", info);
			Assert.Equal("second|first", log);
			Assert.Contains("Mono.Cecil (0.9.6.0, Copyright © 2008 - 2015 Jb Evain)", AssemblyManager.AssembliesList);
		}

		[Fact]
		public void CopyLogMessageCommandCopiesTheSelectionInLogOrder()
		{
			var vm = new AboutBoxViewModel();
			vm.SelectedLogMessages.Add(new LogItem(2, "third"));
			vm.SelectedLogMessages.Add(new LogItem(0, "first"));

			vm.CopyLogMessageCommand.Execute(null);

			Assert.Equal("first\r\n\r\nthird", Clipboard.GetText());
		}
	}
}
