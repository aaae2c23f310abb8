/*
 * Tests the static TorteTix entry points: UseUpdateService's argument checks and the IsPortable
 * flag it sets, Run and RunWithSplash on real Windows Forms message loops, the AssemblyStreaming
 * fallback of GetAssemblyStream, and the resource resolver for Mono.Cecil. The test forms record
 * what they see in static fields and close themselves, so Run returns and the test can assert
 * afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SolvoZa.Tests
{
	public class StartTests
	{
		[Fact]
		public void UseUpdateServiceChecksItsArgumentsAndSetsIsPortable()
		{
			Assert.Throws<ArgumentException>(() => TorteTix.UseUpdateService(""));
			Assert.Throws<ArgumentException>(() => TorteTix.UseUpdateService("Product", "not a guid"));

			// With a GUID the program counts as installed; the one-argument call after it makes it
			// portable again.
			TorteTix.UseUpdateService("Product", Guid.NewGuid().ToString());
			Assert.False(TorteTix.IsPortable);
			TorteTix.UseUpdateService("Product");
			Assert.True(TorteTix.IsPortable);
		}

		public class ArgumentForm : Form
		{
			public static string ShownText;

			public ArgumentForm(string text)
			{
				Text = text;
				// Closing in Shown ends the loop Run started, so the test gets control back once
				// the constructor's text has been recorded.
				Shown += (s, e) =>
				{
					ShownText = Text;
					Close();
				};
			}
		}

		[Fact]
		public void RunBuildsTheFormFromItsArgumentsAndRunsIt()
		{
			TorteTix.Run<ArgumentForm>("built from the arguments");

			Assert.Equal("built from the arguments", ArgumentForm.ShownText);
		}

		public class SplashWatchForm : Form
		{
			public static bool SplashShownFirst;
			public static bool SplashClosed;

			public SplashWatchForm()
			{
				// The constructor runs while the splash is still up, so exactly one SplashForm
				// should be open here.
				SplashShownFirst = OpenSplashes() == 1;
				// Polls after showing until no splash is open, then closes itself; if the splash
				// never closes, SplashClosed stays false.
				Shown += (s, e) => Ui.Poll(() =>
				{
					SplashClosed = OpenSplashes() == 0;
					if (SplashClosed)
						Close();
					return SplashClosed;
				});
			}

			static int OpenSplashes()
			{
				return Application.OpenForms.OfType<SplashForm>().Count();
			}
		}

		[Fact]
		public void RunWithSplashShowsTheSplashAndClosesItWhenTheMainFormIsActivated()
		{
			TorteTix.RunWithSplash<SplashWatchForm>();

			Assert.True(SplashWatchForm.SplashShownFirst);
			Assert.True(SplashWatchForm.SplashClosed);
		}

		public static Stream SuppliedStream = new MemoryStream();

		public static void SupplyStream(object sender, EventArgs e)
		{
			// The event arguments type comes from the copied assembly, so its Stream property can
			// only be set through reflection.
			e.GetType().GetProperty("Stream").SetValue(e, SuppliedStream);
		}

		[Fact]
		public void GetAssemblyStreamRaisesAssemblyStreamingForACopyLoadedFromBytes()
		{
			// A copy loaded from bytes has an empty Location, and its types differ from the
			// compiled-in TorteTix.
			var copy = Assembly.Load(File.ReadAllBytes(typeof(TorteTix).Assembly.Location)).GetType("SolvoZa.TorteTix");
			var getAssemblyStream = copy.GetMethod("GetAssemblyStream", BindingFlags.Static | BindingFlags.NonPublic);
			var assemblyStreaming = copy.GetEvent("AssemblyStreaming");

			var error = Assert.Throws<TargetInvocationException>(() => getAssemblyStream.Invoke(null, null));
			Assert.IsType<InvalidOperationException>(error.InnerException);

			assemblyStreaming.AddEventHandler(null, Delegate.CreateDelegate(assemblyStreaming.EventHandlerType, GetType().GetMethod(nameof(SupplyStream))));
			Assert.Same(SuppliedStream, getAssemblyStream.Invoke(null, null));
		}

		[Fact]
		public void RegisterAssemblyResolveLoadsCecilFromItsResourceForItsExactNameOnly()
		{
			const string cecilName = "Mono.Cecil, Version=0.9.6.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
			Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(GetType().Assembly.Location), "Mono.Cecil.dll")));

			TorteTix.RegisterAssemblyResolve();

			var cecil = Assembly.Load(cecilName);
			Assert.Equal(cecilName, cecil.FullName);
			// An empty Location shows Cecil came from bytes, as no Mono.Cecil.dll sits beside the
			// tests.
			Assert.Equal("", cecil.Location);
			Assert.Throws<FileNotFoundException>(() => Assembly.Load("ICSharpCode.SharpZipLib, Version=0.86.0.518, Culture=neutral, PublicKeyToken=1b03e6acf1164f73"));
		}
	}
}
