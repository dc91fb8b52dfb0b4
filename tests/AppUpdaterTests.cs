/*
 * Exercises AppUpdater and XmlFiles against UpdateList.xml files built by WriteList in fresh temp
 * folders. The first tests call XmlFiles, CheckForUpdate and DownAutoUpdateFile directly. The last
 * test runs the built AutoUpdate.exe under mono through RunAutoUpdate, then checks the console
 * text and the files left behind. Remote sites are Site instances on loopback. A port from
 * Site.FreePort stands for an address that refuses connections.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Teldevel.Public.AutoUpdate.Tests
{
	/// <summary>
	/// 通过第一版代码测试每项任务
	/// </summary>
	public class AppUpdaterTests
	{
		/// <summary>
		/// 新建一个临时目录
		/// </summary>
		private static string NewFolder()
		{
			// A GUID name gives every call its own folder under the temp path.
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		}

		/// <summary>
		/// 写一个UpdateList.xml：站点地址和 名称=版本 的文件
		/// </summary>
		private static string WriteList(string folder, string[] urls, params string[] files)
		{
			StringBuilder xml=new StringBuilder("<?xml version=\"1.0\" encoding=\"gb2312\"?>\n<AutoUpdater>\n<Updater>");
			// Urls become Url1, Url2 and so on in array order, matching the //Url1 lookup below
			// and the two-site fallback in the last test.
			for (int i=0;i<urls.Length;i++) xml.AppendFormat("<Url{0}>{1}</Url{0}>", i+1, urls[i]);
			xml.Append("</Updater>\n<Application><EntryPoint>App.exe</EntryPoint></Application>\n<Files>\n");
			// Each entry is split at '=', so A.dll=1.0.1 gives Name A.dll and Ver 1.0.1; an entry
			// without '=' throws IndexOutOfRangeException here.
			foreach (string file in files) xml.AppendFormat("<File Name=\"{0}\" Ver=\"{1}\" />\n", file.Split('=')[0], file.Split('=')[1]);
			string path=Path.Combine(folder, "UpdateList.xml");
			File.WriteAllText(path, xml.Append("</Files>\n</AutoUpdater>\n").ToString());
			return path;
		}

		[Fact]
		public void XmlFilesReadsAListAndRefusesABrokenOne()
		{
			string folder=NewFolder();
			XmlFiles list=new XmlFiles(WriteList(folder, new string[] { "http://127.0.0.1:1" }, "App.exe=1.0.1", "docs\\readme.txt=1.0.0"));
			Assert.Equal("http://127.0.0.1:1", list.GetNodeValue("//Url1"));
			Assert.Equal("App.exe", list.FindNode("//EntryPoint").InnerText);
			Assert.Equal("docs\\readme.txt", list.GetNodeList("AutoUpdater/Files").Item(1).Attributes["Name"].Value);

			File.WriteAllText(Path.Combine(folder, "broken.xml"), "<AutoUpdater><Files>");
			// A truncated document must fail with a plain Exception carrying the broken-file
			// message, not an XmlException.
			Exception e=Assert.Throws<Exception>(delegate() { new XmlFiles(Path.Combine(folder, "broken.xml")); });
			Assert.Equal("更新文件破损！", e.Message);
		}

		[Fact]
		public void CheckForUpdateCountsNewAndHigherFiles()
		{
			// Against the local list, A is higher, B is equal, C is absent locally and D is 1.10
			// against 1.9. A count of 3 means versions compare part by part as numbers, since as
			// strings 1.10 sorts below 1.9.
			string server=WriteList(NewFolder(), new string[0], "A.dll=1.0.1", "B.dll=1.0.0", "docs\\C.txt=1.0.0", "D.dll=1.10");
			string local=WriteList(NewFolder(), new string[0], "A.dll=1.0.0", "B.dll=1.0.0", "D.dll=1.9");
			Hashtable files;
			using (AppUpdater updater=new AppUpdater())
			{
				Assert.Equal(3, updater.CheckForUpdate(server, local, out files));
				// Results are keyed 0, 1, 2 in server-list order, each holding a name, a version
				// and a third slot left null.
				Assert.Equal(new string[] { "A.dll", "1.0.1", null }, (string[])files[0]);
				Assert.Equal(new string[] { "docs\\C.txt", "1.0.0", null }, (string[])files[1]);
				Assert.Equal(new string[] { "D.dll", "1.10", null }, (string[])files[2]);
			}
		}

		[Fact]
		public void CheckForUpdateWithoutOneOfTheLists()
		{
			string folder=NewFolder();
			string server=WriteList(folder, new string[0], "A.dll=1.0.1", "B.dll=1.0.0");
			string missing=Path.Combine(folder, "missing.xml");
			string broken=Path.Combine(folder, "broken.xml");
			File.WriteAllText(broken, "<AutoUpdater>");
			Hashtable files;
			using (AppUpdater updater=new AppUpdater())
			{
				// A missing local list counts every server file as new.
				Assert.Equal(2, updater.CheckForUpdate(server, missing, out files));
				Assert.Equal(2, files.Count);
				// A missing server list gives -1 instead of throwing.
				Assert.Equal(-1, updater.CheckForUpdate(missing, server, out files));
				// A broken server list throws, with the parse message appended to the
				// comparison-failure prefix.
				Exception e=Assert.Throws<Exception>(delegate() { updater.CheckForUpdate(broken, server, out files); });
				Assert.Equal("比较更新文件失败，错误码：更新文件破损！", e.Message);
			}
		}

		[Fact]
		public void DownAutoUpdateFileWritesTheSiteListOrFails()
		{
			string site=NewFolder();
			WriteList(site, new string[0], "A.dll=1.0.1");
			string target=Path.Combine(NewFolder(), "Update");
			using (Site server=new Site(site))
			using (AppUpdater updater=new AppUpdater())
			{
				updater.UpdaterUrl=server.Url;
				// The Update subfolder does not exist yet, so this call must create it.
				updater.DownAutoUpdateFile(target);
				// Trim drops the trailing newline WriteList adds, so the saved copy is expected
				// without it.
				Assert.Equal(File.ReadAllText(Path.Combine(site, "UpdateList.xml")).Trim(), File.ReadAllText(Path.Combine(target, "UpdateList.xml")));

				// The port from FreePort is already closed, so this download cannot connect.
				updater.UpdaterUrl="http://127.0.0.1:"+Site.FreePort();
				Exception e=Assert.Throws<Exception>(delegate() { updater.DownAutoUpdateFile(target); });
				Assert.StartsWith("远程下载失败", e.Message);
			}
		}

		/// <summary>
		/// 从另一个工作目录以mono启动目录中的AutoUpdate.exe，返回退出码和输出
		/// </summary>
		private static int RunAutoUpdate(string folder, out string output)
		{
			// The exe and the native library sit beside the list, because the program is expected
			// to work on its own folder.
			foreach (string file in new string[] { "AutoUpdate.exe", "libKernel32.so" })
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(folder, file), true);
			}
			ProcessStartInfo start=new ProcessStartInfo("mono", "\""+Path.Combine(folder, "AutoUpdate.exe")+"\"");
			// Starting in a different fresh folder means any result in the exe's folder cannot
			// come from paths taken relative to the working directory.
			start.WorkingDirectory=NewFolder();
			start.UseShellExecute=false;
			start.RedirectStandardOutput=true;
			start.StandardOutputEncoding=Encoding.UTF8;
			// MONO_IOMAP=all lets Mono accept backslash paths such as docs\readme.txt on Unix.
			start.EnvironmentVariables["MONO_IOMAP"]="all";
			using (Process process=Process.Start(start))
			{
				// Output is read to the end before waiting, so a full pipe cannot stall the child
				// process.
				output=process.StandardOutput.ReadToEnd();
				Assert.True(process.WaitForExit(60000));
				return process.ExitCode;
			}
		}

		[Fact]
		public void AutoUpdateExeUpdatesItsFolder()
		{
			string site=NewFolder();
			Directory.CreateDirectory(Path.Combine(site, "docs"));
			File.WriteAllText(Path.Combine(site, "App.txt"), "new");
			File.WriteAllText(Path.Combine(site, "docs", "readme.txt"), "readme");
			File.WriteAllText(Path.Combine(site, "outside.txt"), "outside");
			// The entries cover a plain update, a subfolder, a path leaving the folder, and a file
			// the site lacks, which gets a 404.
			WriteList(site, new string[0], "App.txt=1.0.1", "docs\\readme.txt=1.0.0", "..\\outside.txt=1.0.0", "missing.txt=1.0.0");
			string folder=NewFolder();
			File.WriteAllText(Path.Combine(folder, "App.txt"), "old");
			// A stale App.txt that is longer than the new one sits in Update, so leftover bytes
			// from an earlier download would show in the result.
			File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "Update")).FullName, "App.txt"), "stale and longer");
			// Listing the closed address first forces one failed attempt before the real site is
			// used.
			string closed="http://127.0.0.1:"+Site.FreePort();
			string output;
			using (Site server=new Site(site))
			{
				WriteList(folder, new string[] { closed, server.Url }, "App.txt=1.0.0");
				Assert.Equal(0, RunAutoUpdate(folder, out output));
				Assert.Contains(String.Format("从{0}更新软件失败！", closed), output);
				Assert.Contains("更新文件路径无效：..\\outside.txt", output);
				Assert.Contains("当前文件：100%", output);
				Assert.Contains("总进度：100%", output);
				Assert.Contains("更新结束！", output);
				Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "App.txt")));
				Assert.Equal("readme", File.ReadAllText(Path.Combine(folder, "docs", "readme.txt")));
				Assert.False(File.Exists(Path.Combine(folder, "missing.txt")));
				// outside.txt must appear neither in the folder tree nor in its parent, so ..\
				// entries are refused rather than copied.
				Assert.Empty(Directory.GetFiles(folder, "outside.txt", SearchOption.AllDirectories));
				Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(folder), "outside.txt")));
				// The temporary Update folder is expected to be gone after a successful run.
				Assert.False(Directory.Exists(Path.Combine(folder, "Update")));

				// A second run against the now updated folder must not report finishing.
				Assert.Equal(0, RunAutoUpdate(folder, out output));
				Assert.DoesNotContain("更新结束！", output);

				string blocked=NewFolder();
				// A plain file named docs blocks creating the docs folder, so copying
				// docs\readme.txt fails and the run must stop before finishing.
				File.WriteAllText(Path.Combine(blocked, "docs"), "not a folder");
				WriteList(blocked, new string[] { server.Url }, "App.txt=1.0.1");
				RunAutoUpdate(blocked, out output);
				Assert.Contains("更新文件复制失败", output);
				Assert.DoesNotContain("更新结束！", output);
			}

			// A folder with no list, run after the site is closed, must report an unknown remote
			// update path.
			RunAutoUpdate(NewFolder(), out output);
			Assert.Contains("未知的远程更新路径！", output);
		}
	}
}
