/*
 * Builds and packages C# projects: Main chooses a mode by argument count, deploying either one
 * source/destination pair or every project listed in an XML file. For each project, any old zip
 * and staging folder are deleted and the solution is rebuilt in Release with MSBuild. Then the
 * bin\Release output, a license file and an svn export of the sources are gathered into a staging
 * folder and zipped into the destination. One static 7-Zip compressor, configured once, does all
 * the archiving. Errors are printed, and the program waits for a key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using SevenZip;


namespace Deploy
{
public abstract class ZipManager
{
	static SevenZipCompressor compressor;
	/// <summary>
	/// Sets the 7z.dll path beside the running assembly before the compressor is created, so this
	/// must stay first. With PreserveDirectoryRoot off, archive entries sit relative to the staging
	/// folder, and the .tmp folder name does not appear in the zip.
	/// </summary>
	static ZipManager ()
	{
		SevenZipBase.SetLibraryPath(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "7z.dll"));
        compressor = new SevenZipCompressor();
        compressor.ArchiveFormat = OutArchiveFormat.Zip;
        compressor.CompressionLevel = CompressionLevel.Normal;
        compressor.CompressionMode = CompressionMode.Create;
        compressor.PreserveDirectoryRoot = false;
        compressor.FastCompression = true;
	}
	 
	/// <summary>
	/// Takes the zip name first and the directory second, the reverse of CompressDirectory's order.
	/// </summary>
	internal static void CreateZip(string stZipName, string stDirToZip)
	{
            compressor.CompressDirectory(stDirToZip, stZipName);
	}
}
	class Tools
    {
		
        public static void ZipIt(String stZipName, DirectoryInfo dirSrc)
        {

			//Create a temp directory for the compression
			string stTmpDir = dirSrc.Name + ".tmp";
			// The relative name resolves against the working directory, e.g. Foo.tmp for a project
			// folder Foo.
			Directory.CreateDirectory(stTmpDir);
			// The staging folder is named after the project folder with a .tmp suffix, so it is never
			// the project folder itself, and created relative to the current working directory, not
			// the destination; DeployProject deletes it before and after each run.
			DirCopy(dirSrc + @"\bin\Release" , stTmpDir);
			// The license path is also relative to the working directory. File.Copy does not
			// overwrite here, so the staging folder must be fresh, which DeployProject ensures.
			File.Copy(@"..\..\GNU GENERAL PUBLIC LICENSE.txt",stTmpDir + @"\GNU GENERAL PUBLIC LICENSE.txt");
			SvnExport(dirSrc.FullName, Path.GetFullPath(stTmpDir + @"\Src"));

            // The full path is passed because the staging folder name is relative.
            ZipManager.CreateZip(stZipName ,Path.GetFullPath(stTmpDir));
		}
		
		public static void SvnExport(string stSrcDir,string stDestDir)
		{
			Process cmd = new Process();
			cmd.EnableRaisingEvents = false;
            cmd.StartInfo.FileName = @"svn";
            // Both paths are wrapped in quotes so paths with spaces survive as single arguments.
            cmd.StartInfo.Arguments = @"export """ + stSrcDir + @"""  """ + stDestDir + "\"";
            cmd.Start();
            cmd.WaitForExit();
            // A nonzero exit throws, and DeployProject's handler reports it.
            if (cmd.ExitCode != 0) throw new Exception("svn export failed for " + stSrcDir);
		}
        public static void CompileIt(string stSlnPath)
        {
            Process cmd = new Process();
            cmd.EnableRaisingEvents = false;
            // Derives the .NET 4 MSBuild path from the System folder, e.g.
            // C:\Windows\System32\..\Microsoft.NET\Framework\v4.0.30319\MSBuild.exe.
            cmd.StartInfo.FileName = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\..\Microsoft.NET\Framework\v4.0.30319\MSBuild.exe";
            cmd.StartInfo.Arguments = "\"" + stSlnPath + "\" /t:Rebuild /p:Configuration=Release";
            cmd.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            cmd.Start();
            cmd.WaitForExit();
            if (cmd.ExitCode != 0) throw new Exception("Build failed for " + stSlnPath);

        }
        public static void DumpSampleXml()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            FileInfo me = new FileInfo(a.Location);
            // The sample is written only when none exists beside the executable, so an edited copy
            // is never overwritten. Its shape is deploy/project/source plus destination.
            if (!File.Exists(me.DirectoryName + @"\DeploySample.xml"))
            {
                XmlTextWriter xtr = new XmlTextWriter(me.DirectoryName + @"\DeploySample.xml", null);
                xtr.Formatting = Formatting.Indented;
                xtr.Indentation = 2;
                xtr.WriteStartDocument();
                xtr.WriteStartElement("deploy");
                xtr.WriteStartElement("project");
                xtr.WriteStartElement("source");
                xtr.WriteComment("Path of a directory containing a C# project");
                xtr.WriteEndElement();
                xtr.WriteStartElement("destination");
                xtr.WriteComment("Path where you want to push the packaged project");
                xtr.WriteEndElement();
                xtr.WriteEndElement();
                xtr.WriteEndElement();
                xtr.WriteEndDocument();
                xtr.Close();
            }
        }

        public static void PrintUsage()
        {
            Console.Write(@"Deploy, a C# projects builder and packager by Jane Doe
jane.doe@mail.example


Deploy Will build and package a C# project(s).
			
The sln within the source path will be built in release and
a zip archive will be created in to the Destination directory
with the exe, the project sources and a copy of the GPL.


Syntax:
Deploy.exe PathOftheSourceDirectory PathOfTheDestinationDirectory

or

Deploy.exe XmlFileOfProjects

See DeploySample.xml that was just generated by the program.

Hit any key.");

            Console.ReadKey();
        }

        /// <summary>
        /// Copies src recursively into dest, creating folders as needed and overwriting files with
        /// the same name.
        /// </summary>
        static void DirCopy(string src, string dest)
        {
            if (!Directory.Exists(dest))
            {
                Directory.CreateDirectory(dest);
            }
            DirectoryInfo di = new DirectoryInfo(src);
            foreach (FileInfo fi in di.GetFiles())
            {
                fi.CopyTo(dest + @"\" + Path.GetFileName(fi.FullName), true);
            }

            foreach (DirectoryInfo diSub in di.GetDirectories())
            {
                DirCopy(diSub.FullName, dest + @"\" + diSub.Name);
            }

        }
    }


    class MainClass
    {
        public static void DeployProject(DirectoryInfo dSrc, DirectoryInfo dDest)
        {
		try{
			// For source C:\Work\Foo and destination D:\Out, this yields D:\Out\Foo.zip, with
			// staging in Foo.tmp.
			string stZipName = dDest.FullName + @"\" + dSrc.Name + ".zip";
			string stTmpDir = dSrc.Name + ".tmp";
                    
			if (File.Exists(stZipName))
			{
				File.Delete(stZipName);
			}
			if (Directory.Exists(stTmpDir))
			{
				Directory.Delete(stTmpDir, true);
			}

			Console.WriteLine("\nProcessing project " + dSrc.Name);

			// The solution file must be named after its folder, e.g. C:\Work\Foo holds
			// C:\Work\Foo\Foo.sln. A failed build stops this project before anything is packaged.
			Tools.CompileIt(dSrc.FullName + @"\" + dSrc.Name + ".sln");

			Tools.ZipIt(stZipName, dSrc);

			if (Directory.Exists(stTmpDir))
			{
				Directory.Delete(stTmpDir, true);
			}
					
				}
					catch (Exception Ex)
					{
						// Catching here means one failing project in XML mode is reported without
						// stopping the rest of the loop.
						Console.WriteLine(Ex.Message);
						Console.ReadKey();
					}				
		}

        public static void DeployXml(FileInfo fXml)
        {
           try{
            XmlDocument doc = new XmlDocument();
            // A null resolver stops the loader from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(fXml.FullName);

            // ... Get documentElement.
            XmlNode root = doc.DocumentElement;

            // ... Get all project elements.
            XmlNodeList elements = root.SelectNodes("/deploy/project");

            // ... Deploy each project from its source and destination.
            foreach (XmlNode element in elements)
            {
                // A project missing source or destination makes SelectSingleNode return null. The
                // resulting exception reaches DeployXml's handler and ends the whole list, not
                // only that project.
                DeployProject(new DirectoryInfo(element.SelectSingleNode("source").InnerText.TrimStart().TrimEnd()),
                                new DirectoryInfo(element.SelectSingleNode("destination").InnerText.TrimStart().TrimEnd()));
            }
        }
                    catch (Exception Ex)
                    {
                        Console.WriteLine(Ex.Message);
                        Console.ReadKey();
                    }				
		}

        public static void Main(string[] args)
        {
		try {
			
			switch (args.Length)
			{
				case 0:
					// Usage waits for a key before the sample file is written.
					Tools.PrintUsage();
					Tools.DumpSampleXml();
					break;
				case 1 :
					// The extension check is case-sensitive, so a file ending in .XML falls
					// through to usage.
					if (new FileInfo(args[0]).Extension == ".xml") {
						FileInfo fXml = new FileInfo(args[0]);
						DeployXml(fXml);
						}
					else
					  Tools.PrintUsage();
					break;
				case 2:
				    DirectoryInfo dSrc = new DirectoryInfo(args[0]);
                    DirectoryInfo dDest = new DirectoryInfo(args[1]);
					DeployProject(dSrc,dDest);
					break;
				default :
					Tools.PrintUsage();
					break;
			}   
			}
				catch (Exception Ex)
				{
					Console.WriteLine(Ex.Message);
					Console.ReadKey();
				}
        }
    }
}
