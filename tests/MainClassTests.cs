/*
 * Drives MainClass.Main end to end with no arguments, wrong arguments, a source and destination
 * pair, and an XML project list. Each test gets a fresh random temporary root, and Dispose
 * restores the working directory and deletes that root. Console output is gathered in one
 * StringWriter, so assertions look for messages such as the usage text or error lines. Deploy
 * tests build a real svn repository and working copy of tests/Foo, then check the zip produced, or
 * that none is left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Xunit;

// Tests change the working directory and the console, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deploy.Tests
{
	public class MainClassTests : IDisposable
	{
		/// <summary>
		/// Random per instance; created only when a test needs it, hence the existence check in
		/// Dispose.
		/// </summary>
		readonly string stRoot = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		readonly string stCwd = Environment.CurrentDirectory;
		readonly StringWriter output = new StringWriter();

		public MainClassTests()
		{
			// Everything Main prints lands in output for the assertions.
			Console.SetOut(output);
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = stCwd;
			if (Directory.Exists(stRoot))
				Directory.Delete(stRoot, true);
		}

		[Fact]
		public void NoArgumentsPrintsUsageAndWritesTheSampleOnce()
		{
			// Sample sits beside the assembly holding MainClass; deleting it forces the first run
			// to write it.
			string stSample = Path.Combine(Path.GetDirectoryName(typeof(MainClass).Assembly.Location), "DeploySample.xml");
			File.Delete(stSample);

			MainClass.Main(new string[0]);

			Assert.Contains("Syntax:", output.ToString());
			XmlDocument doc = new XmlDocument();
			doc.Load(stSample);
			Assert.NotNull(doc.SelectSingleNode("/deploy/project/source"));
			Assert.NotNull(doc.SelectSingleNode("/deploy/project/destination"));

			// Overwriting and rerunning checks an existing sample is left untouched.
			File.WriteAllText(stSample, "edited");
			MainClass.Main(new string[0]);
			Assert.Equal("edited", File.ReadAllText(stSample));
		}

		[Fact]
		public void WrongArgumentsPrintUsage()
		{
			MainClass.Main(new[] { "a", "b", "c" });
			MainClass.Main(new[] { "list.XML" });

			// Split yields one piece more than the matches, so 3 pieces minus 1 gives 2 usages.
			Assert.Equal(2, output.ToString().Split(new[] { "Syntax:" }, StringSplitOptions.None).Length - 1);
		}

		[Fact]
		public void DeploysOneProjectOnceTheLicenceIsThere()
		{
			string stSrc = WorkingCopy();
			string stOut = Directory.CreateDirectory(Path.Combine(stRoot, "out")).FullName;

			// Licence is missing from the root, so the run names it and makes no zip.
			MainClass.Main(new[] { stSrc, stOut });
			Assert.Contains("GNU GENERAL PUBLIC LICENSE.txt", output.ToString());
			Assert.False(File.Exists(Path.Combine(stOut, "Foo.zip")));

			// Root is two levels above the working directory a/b.
			File.WriteAllText(Path.Combine(stRoot, "GNU GENERAL PUBLIC LICENSE.txt"), "GPL");
			MainClass.Main(new[] { stSrc, stOut });
			AssertZip(Path.Combine(stOut, "Foo.zip"));
			// Temporary folder is relative to the working directory and must be gone after
			// success.
			Assert.False(Directory.Exists("Foo.tmp"));

			string stProgram = File.ReadAllText(Path.Combine(stSrc, "Program.cs"));
			File.WriteAllText(Path.Combine(stSrc, "Program.cs"), "broken");
			MainClass.Main(new[] { stSrc, stOut });
			Assert.Contains("Build failed", output.ToString());
			// Zip from the previous successful run must not survive the failed build.
			Assert.False(File.Exists(Path.Combine(stOut, "Foo.zip")));

			File.WriteAllText(Path.Combine(stSrc, "Program.cs"), stProgram);
			// Without .svn the folder is no longer a working copy.
			Directory.Delete(Path.Combine(stSrc, ".svn"), true);
			MainClass.Main(new[] { stSrc, stOut });
			Assert.Contains("svn export failed", output.ToString());
			Assert.False(File.Exists(Path.Combine(stOut, "Foo.zip")));
		}

		[Fact]
		public void DeploysAListUntilAProjectLacksItsDestination()
		{
			string stSrc = WorkingCopy();
			string stOut = Directory.CreateDirectory(Path.Combine(stRoot, "out")).FullName;
			File.WriteAllText(Path.Combine(stRoot, "GNU GENERAL PUBLIC LICENSE.txt"), "GPL");
			string stXml = Path.Combine(stRoot, "list.xml");
			// Second project lacks a destination.
			File.WriteAllText(stXml, "<deploy><project><source>" + stSrc + "</source><destination>" + stOut
				+ "</destination></project><project><source>" + stSrc + "</source></project></deploy>");

			MainClass.Main(new[] { stXml });

			AssertZip(Path.Combine(stOut, "Foo.zip"));
			// First project is still zipped before the missing destination surfaces as a null
			// reference message.
			Assert.Contains("Object reference not set", output.ToString());
		}

		// An svn working copy of tests/Foo, in the working directory, which is set two levels below
		// the root, where the licence is looked for.
		string WorkingCopy()
		{
			Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(stRoot, "a/b")).FullName;
			string stRepo = Path.Combine(stRoot, "repo");
			Run("svnadmin", "create \"" + stRepo + "\"");
			// Imports the Foo folder from the test output directory into the new repository.
			Run("svn", "import -q -m init \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Foo") + "\" \"file://" + stRepo + "/Foo\"");
			Run("svn", "checkout -q \"file://" + stRepo + "/Foo\" \"" + stRoot + "/a/b/Foo\"");
			return stRoot + "/a/b/Foo";
		}

		static void Run(string stFile, string stArgs)
		{
			using (Process cmd = Process.Start(new ProcessStartInfo(stFile, stArgs) { UseShellExecute = false, RedirectStandardError = true }))
			{
				// Reading stderr to the end before waiting keeps a full pipe from blocking the
				// child.
				string stErr = cmd.StandardError.ReadToEnd();
				cmd.WaitForExit();
				// Failure message carries the tool's stderr and its arguments.
				Assert.True(cmd.ExitCode == 0, stErr + stArgs);
			}
		}

		static void AssertZip(string stZipName)
		{
			// Ordinal sort fixes the order, so the archive must hold exactly these five entries.
			using (ZipArchive zip = ZipFile.OpenRead(stZipName))
				Assert.Equal(new[] { "Foo.exe", "GNU GENERAL PUBLIC LICENSE.txt", "Src/Foo.csproj", "Src/Foo.sln", "Src/Program.cs" },
					zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
		}
	}
}
