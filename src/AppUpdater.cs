/*
 * Checks for, downloads and installs application updates over HTTP. AutoUpdate drives it:
 * AutoUpdateChecked reads the local UpdateList.xml beside the executable, probes its Url1, Url2,
 * ... entries until one answers, downloads that server's UpdateList.xml into an Update folder and
 * compares file versions through CheckForUpdate. The result is kept in the shared fields
 * htUpdateFile, tempUpdatePath, UpdaterUrl and updaterXmlFiles, so AutoUpdateChecked must run
 * before DownUpdateFile. DownUpdateFile fetches each listed file into the Update folder, and
 * UpdateOver copies that folder over the startup directory, deletes it and raises the completion
 * callback. Progress and messages go out through delegate fields that the public events wrap.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Collections;
using System.Xml;

namespace Teldevel.Public.AutoUpdate
{
	/// <summary>
	/// 自动更新类
	/// </summary>
	public class AppUpdater : IDisposable
	{
		/// <summary>
		/// Overwritten by AutoUpdateChecked with the first server that answers; download URLs are
		/// built as UpdaterUrl + "/" + name.
		/// </summary>
		public string UpdaterUrl
		{
			get{ return _updaterUrl; }
			set{ _updaterUrl = value; }
		}
		/// <summary>
		/// If this is empty when DownUpdateFile runs, it is filled from the EntryPoint node of the
		/// local list.
		/// </summary>
		public string mainAppExe
		{
			get{ return _mainAppExe;}
			set{ _mainAppExe = value;}
		} 
         //实现IDispose接口
		private bool disposed=false;
        //内部组件      
		private System.ComponentModel.Component  component=new System.ComponentModel.Component();
		//xml配置文件
        private XmlFiles updaterXmlFiles=null;
        //更新Url
		private string updateUrl="";
		//本地更新路径          
		private string tempUpdatePath="";
		//主执行文件
		string _mainAppExe;
		string _updaterUrl;
		/// <summary>
		/// Passed to CloseHandle on dispose; set to zero in the constructor and again after
		/// closing.
		/// </summary>
		IntPtr handle;
		//需更新的文件列表
		Hashtable htUpdateFile ;
		//滚动显示消息代理
		public ShowMessageHandle ShowMessageCallback; 
		//当前任务完成百分比代理
		public ShowUpdatePercentHandle ShowUpdatePercentCallback;
		//总任务完成百分比代理
		public ShowUpdateAllPercentHandle ShowUpdateAllPercentCallback;
		//更新结束代理
		public UpdateOverHandle UpdateOverCallback;
		public delegate void ShowMessageHandle(string text);
		public delegate void ShowUpdateAllPercentHandle(int num);
		public delegate void ShowUpdatePercentHandle(int num);
		public delegate void UpdateOverHandle();

		/// <summary>
		/// 构造函数
		/// </summary>
		public AppUpdater() 
		{
			handle =IntPtr.Zero;
		}
        //实现IDisposable中的Dispose方法
		public void Dispose()
		{
			//必须为true
			Dispose(true);
			//通知垃圾回收机制不再调用终结器（析构器）
			System.GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Dispose passes true, which also releases the component; the finalizer passes false, so
		/// only the handle is closed. The disposed flag turns repeated calls into no-ops.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!this.disposed)
			{
				//如果disposing为true,则释放所有资源
				if(disposing)
				{
					component.Dispose();
				}
				//释放本类资源
                CloseHandle(handle);
                handle   =   IntPtr.Zero;
			}
			disposed=true;
		}

		//Finalize析构函数 ，析构函数会被自动调用，程序员不能直接调用	
		~AppUpdater()
		{
			Dispose(false);
		}

		/// <summary>
		/// 检查是否需要更新
		/// </summary>
		/// <param name="serverXmlFile"></param>
		/// <param name="localXmlFile"></param>
		/// <param name="updateFileList"></param>
		/// <returns>更新文件数量</returns>
		public int  CheckForUpdate(string serverXmlFile,string localXmlFile,out Hashtable updateFileList)
		{
			// The table is created before the existence check, so a caller gets an empty table
			// even when -1 is returned.
			updateFileList=new Hashtable();
			//检查Xml文件是否已经下载
			if (!File.Exists(serverXmlFile)) return -1; 
			// With no local list, every server file counts as an update.
			bool noLocalList=false;
			if (!File.Exists(localXmlFile))
			{
				noLocalList=true;
			}

			try
			{   
				XmlFiles serverXmlFiles=new XmlFiles(serverXmlFile);
			    // Each child of AutoUpdater/Files needs Name and Ver attributes; a missing one
			    // raises an exception that the catch below wraps.
			    XmlNodeList serverFiles=serverXmlFiles.GetNodeList("AutoUpdater/Files");
				XmlNodeList localFiles;
				if(!noLocalList)
				{
					XmlFiles localXmlFiles=new XmlFiles(localXmlFile);
					localFiles=localXmlFiles.GetNodeList("AutoUpdater/Files");
				}
				else
				{
					localFiles=null;
				}

				// j counts the entries and is also the Hashtable key, so the keys run 0..j-1,
				// which DownUpdateFile relies on when it reads htUpdateFile[i].
				int j=0;
				for (int i=0;i<serverFiles.Count;i++)
				{
					string[] temp=new string[3];
					string filename=serverFiles.Item(i).Attributes["Name"].Value.Trim();
					string fileversion=serverFiles.Item(i).Attributes["Ver"].Value.Trim();
                     
					//如果本地升级列表文件不存在
					if (noLocalList)
					{
						temp[0]=filename;
						temp[1]=fileversion;
						updateFileList.Add(j,temp);
						j++;
						continue;
					}

					// Flattens the local entries into name, version pairs, for example [a.dll,
					// 1.0, b.dll, 2.1], so the version of the name found at index f sits at f+1.
					// The list is rebuilt for every server file.
					ArrayList localList=new ArrayList();
					for(int k=0;k<localFiles.Count;k++)
					{
						string localfilename =localFiles.Item(k).Attributes["Name"].Value.Trim();
						string localfileversion =localFiles.Item(k).Attributes["Ver"].Value.Trim();
						localList.Add(localfilename);
						localList.Add(localfileversion);
					}
					int f=localList.IndexOf(filename);
                    //更新组件列表
					if(f==-1)
					{
						temp[0]=filename;
						temp[1]=fileversion;
						updateFileList.Add(j,temp);
						j++;
					}
					else  //有此组件 则更新版本高的组件
					{
						if (f>-1)
						{
							Version serverVersion, localVersion;
							string localfileversion=localList[f+1].ToString();
							// When both versions parse, they are compared numerically, so 1.10.0
							// is newer than 1.9.0. Otherwise string CompareTo is used, under which
							// "1.10" sorts before "1.9". Only a strictly newer server version is
							// queued.
							if(Version.TryParse(fileversion,out serverVersion) && Version.TryParse(localfileversion,out localVersion) ? serverVersion>localVersion : fileversion.CompareTo(localfileversion)>0)
							{
								temp[0]=filename;
								temp[1]=fileversion;
								updateFileList.Add(j,temp);
								j++;
							}
						}
					}
		            
				}
				return j;
			}

			catch(Exception e)
			{
				// Only the message of the original exception is kept; it is not attached as an
				// inner exception.
				throw new Exception("比较更新文件失败，错误码：" +e.Message);
			}


		}
		
		/// <summary>
		/// 下载UpdateList.xml文件
		/// </summary>
		/// <param name="downpath">本地临时路径</param>
		public void DownAutoUpdateFile(string downpath)
		{
			if (!Directory.Exists(downpath)) Directory.CreateDirectory(downpath);
			// Saved under the name AutoUpdateChecked later reads from this folder.
			string filepath =downpath+"/UpdateList.xml";
			

			try  
			{
				HttpWebRequest HttpWR=(HttpWebRequest)WebRequest.Create(UpdaterUrl+"/UpdateList.xml");
				using (WebResponse  HttpWS=HttpWR.GetResponse())
				{
			    // When the response reports no positive Content-Length, nothing is written and no
			    // error is raised; the caller then sees whatever file already exists at that path,
			    // or none.
			    if (HttpWS.ContentLength >0)
				{
				    try
				    {
				    	string strre="";
					    // The list is read as GB2312 and written back, trimmed, in the same
					    // encoding.
					    using (StreamReader sr =new StreamReader(HttpWS.GetResponseStream(), Encoding.GetEncoding("GB2312")))
					    {
				    		strre=sr.ReadToEnd().Trim();
				    		sr.Close();
					    }
				    	using (StreamWriter sw=new StreamWriter(filepath,false,Encoding.GetEncoding("GB2312")))
				    	{
				    		sw.Write(strre);
				    		sw.Flush();
				    	}
				    	
				    }
				    catch
				    {
				    	throw;
				    }			
			    }
			    HttpWS.Close();
				}
			}
			 
			catch(Exception e)
			{
			    throw new Exception("远程下载失败" + e.Message);
			}

			
		
		}

		/// <summary>
		/// 自动更新
		/// </summary>
		public void AutoUpdate()
		{
			try
			{
				// Downloads only when at least one file is newer; an exception from any step is
				// reported through ShowMessage instead of propagating.
				if (AutoUpdateChecked())
				{
					DownUpdateFile();
					UpdateOver();
				}
					
			}
			catch(Exception e)
			{
				ShowMessage(e.Message);
			}
		}

		/// <summary>
		/// 检查版本是否更新
		/// </summary>
		/// <returns>版本更新返回true,否者false</returns>
		public bool AutoUpdateChecked()
		{
			string lServerXmlFileName="";
			int updateCount=0;
			//是否需要更新标记
			bool needUpdate=false;
			// This local list supplies the candidate servers (Url1..Url99), the EntryPoint name
			// and the installed file versions.
			string lLocalXmlFileName=Application.StartupPath+"\\UpdateList.xml";
            
			//找到更新站点
			try
			{
				updaterXmlFiles=new XmlFiles(lLocalXmlFileName);
				// Tries Url1 through Url99. A missing UrlN node makes GetNodeValue throw, and the
				// outer catch sets i=100 to end the loop; an unreachable server gets a message,
				// and the next URL is tried.
				for(int i=1;i<100;i++)
				{
					try
					{
						UpdaterUrl=updaterXmlFiles.GetNodeValue("//Url"+i.ToString());
						try
						{
							// A HEAD request with a 15-second timeout and redirects disabled; the
							// first URL whose GetResponse does not throw is kept.
							HttpWebRequest test =(HttpWebRequest)WebRequest.Create(UpdaterUrl)  ; 
							test.Timeout=15000 ;
							test.Method="HEAD"; 
							test.AllowAutoRedirect = false; 
							WebResponse res =test.GetResponse() ; 
							res.Close();
							break;
						}
						catch
						{
						   ShowMessage(String.Format("从{0}更新软件失败！",UpdaterUrl));
						   continue ;
						} 
					}
					catch
					{
					   i=100;
					} 
				}
			}
			catch
			{
				// If the local list cannot be loaded, the method stops only when no URL was ever
				// set.
				if(UpdaterUrl==null || UpdaterUrl.Trim().Length==0)
				{
					throw new Exception("未知的远程更新路径！");
				}
			}
			//创建本地目录
			try
			{
				tempUpdatePath=AppDomain.CurrentDomain.BaseDirectory + "Update";
				if (!Directory.Exists(tempUpdatePath))
				{
					Directory.CreateDirectory(tempUpdatePath);
				}
			}
			catch(Exception e)
			{
				throw new Exception("无法创建本地目录，错误代码：" + e.Message);
			}
            
			//下载服务器更新列表
			try
			{
			    DownAutoUpdateFile(tempUpdatePath);
			}
			catch
			{
				throw;
			}

			// Replaced before the checks, so entries from an earlier run are dropped.
			htUpdateFile =new Hashtable();
			lServerXmlFileName=tempUpdatePath+"\\UpdateList.xml";

			// If the download wrote no list, no update is reported.
			if (!File.Exists(lServerXmlFileName))
			{
				return needUpdate;
			}

			try
			{
				//计算需升级文件的个数
				updateCount=CheckForUpdate(lServerXmlFileName,lLocalXmlFileName,out htUpdateFile);

			}
			catch
			{
				throw;
			}
			
			if (updateCount>0)
			{
				needUpdate= true;
			}
            
			return needUpdate;

		}


		/// <summary>
		/// 下载更新文件(列表中的每一个文件)
		/// </summary>
		private void DownUpdateFile()
		{
			try
			{
				if (mainAppExe==null || mainAppExe.Trim().Length==0)
				{
					mainAppExe=updaterXmlFiles.GetNodeValue("//EntryPoint");
				}
				// The message is shown, but the download still proceeds.
				if (mainAppExe=="AutoUpdate.exe")
				{
					ShowMessage("您选择关闭的进程和更新进程同名,更新无法进行~！");
				}

				ShowUpdateAllPercent(0);
				for(int i=0;i<htUpdateFile.Count;i++)
				{
					// Overall percent is raised at the start of each file; with 4 files it reports
					// 25, 50, 75, then 100.
					ShowUpdateAllPercent((i+1)*100/htUpdateFile.Count);
					string[] temp=(string[])htUpdateFile[i];
					string filename=temp[0];
					string path=tempUpdatePath+"\\"+filename;
					// Rejects names that resolve outside the Update folder, such as "..\x.dll".
					if (!IsInsideFolder(tempUpdatePath, path))
					{
						ShowMessage(String.Format("更新文件路径无效：{0}",filename));
						continue;
					}
					string url=UpdaterUrl + "/"+filename;
					long fileLength=0;    //读取文件的总长度
					//获得文件长度
					WebRequest myre=WebRequest.Create(url);
					// This first request only probes for the file; if it fails, the file is
					// skipped without a message, and a second GetResponse then fetches the
					// content.
					try
					{
						myre.GetResponse() ;
					}
					catch
					{
						continue;
					}

					WebResponse myrep=myre.GetResponse() ;
					fileLength=myrep.ContentLength;
					ShowMessage("正在下载更新文件,请稍后...");   
					ShowUpdatePercent(0);
                    
					try
					{
						// The buffer is sized from Content-Length, and the shrinking count keeps
						// Read inside it. The loop condition never changes, so it ends on the
						// break when Read returns 0. A 3072-byte file read in 1024-byte chunks
						// reports 33, 67, then 100 percent.
						byte[] data=new byte[fileLength];
						Stream s=myrep.GetResponseStream();
						int fileSize=data.Length;
						int startPos=0;
						do
						{
							int length=s.Read(data,startPos,fileSize);
							if (length==0)
								break;
							startPos+=length;
							fileSize-=length;
							float len=startPos/1024f;
							float fileLen=data.Length/1024f;
							int percent= Convert.ToInt32((len/fileLen)*100);
							ShowUpdatePercent(percent);
							ShowMessage(String.Format("下载组件{0}文件 ({1}K/{2}K)",filename,len,fileLen));   

						}while(fileLength>0);

						s.Close();
						//检查本机目录是否存在（升级文件可能放在某目录下）
						CreateDirectory(path); 
						// Parent folders for nested names such as "lib\a.dll" are created first;
						// FileMode.Create overwrites an existing file.
						FileStream dstm=new FileStream(path,FileMode.Create , FileAccess.Write);
						dstm.Write(data,0,data.Length);
						dstm.Close(); //关闭文件

					} // try
						
				
					catch(WebException we)
					{
					    // Only a WebException is handled per file; any other exception reaches the
					    // outer catch and ends the remaining downloads.
					    ShowMessage("更新文件下载失败," + we.Message);                      
					}
					finally
					{
						myrep.Close();
					}
				}//for
					
				
					
			}//try
			catch(Exception e)
			{
			    throw new Exception("下载失败," + e.Message);                 
			}
			
		}

		/// <summary>
		/// 判断路径是否位于指定目录之内
		/// </summary>
		/// <param name="baseDir">目录</param>
		/// <param name="path">路径</param>
		private bool IsInsideFolder(string baseDir, string path)
		{
			try
			{
				// The trailing separator stops a sibling such as "C:\app\UpdateX" from matching
				// "C:\app\Update". The match ignores case, and any path error counts as outside.
				string root=Path.GetFullPath(baseDir).TrimEnd('\\','/')+Path.DirectorySeparatorChar;
				string full=Path.GetFullPath(path);
				return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 创建目录
		/// </summary>
		/// <param name="path">路径</param>
		private void CreateDirectory(string path)
		{
			// Splits on backslashes and creates each prefix except the last segment, for
			// "C:\a\lib\x.dll" checking "C:\", "C:\a\" and "C:\a\lib\".
			if (!File.Exists(path))
			{
				string[] temps;
				string tempstr=string.Empty;
				temps=path.Split('\\');
				for (int i=0;i<temps.Length-1;i++)
				{
					tempstr=tempstr+temps[i].Trim()+"\\";
					if (!Directory.Exists(tempstr))
					{
						Directory.CreateDirectory(tempstr);
					}					
				}
			}
		}

		/// <summary>
		/// 复制sourcePath中的文件到objPath
		/// </summary>
		/// <param name="sourcePath">源路径</param>
		/// <param name="objPath">目标路径</param>
		private void CopyFile(string sourcePath, string objPath)
		{
			try
			{
				if (!Directory.Exists(objPath)) Directory.CreateDirectory(objPath);
				// Recursive copy that overwrites existing files; each name is the last segment
				// after splitting on either separator.
				string[] fileNames = Directory.GetFiles(sourcePath);
				for ( int i = 0; i < fileNames.Length; i++)
				{
					string [] files=fileNames[i].Split('\\','/');
					File.Copy(fileNames[i], objPath + @"\" + files[files.Length-1],true);
				}
				//文件夹的处理
				string[] dirNames = Directory.GetDirectories(sourcePath);
				for (int j = 0; j < dirNames.Length; j++)
				{
					string [] dirs=dirNames[j].Split('\\','/');
					CopyFile(dirNames[j], objPath + @"\" + dirs[dirs.Length-1]);
				}	
			}
			catch 
			{
				throw ;
			}

		}
		//滚动显示消息事件
		public event ShowMessageHandle On_ShowMessageEvent
		{
			// The event accessors change the public delegate fields, so subscribing through the
			// event or assigning the field both take effect.
			add{ ShowMessageCallback+=value;}
			remove{ ShowMessageCallback-=value;}
		}

		/// <summary>
		/// This method and the other Show helpers do nothing when no handler is attached.
		/// </summary>
		private void ShowMessage(string _message)
		{
			//引发事件
			if (ShowMessageCallback!=null)
			{
				ShowMessageCallback(_message);
			}
		}

		//当前任务完成百分比
		public event ShowUpdatePercentHandle On_ShowUpdatePercentEvent
		{
			add{ ShowUpdatePercentCallback+=value;}
			remove{ ShowUpdatePercentCallback-=value;}
		}
		private void ShowUpdatePercent(int num)
		{
			//引发事件
			if (ShowUpdatePercentCallback!=null)
			{
				ShowUpdatePercentCallback(num);
			}
		}
		//总任务完成百分比
		public event ShowUpdateAllPercentHandle On_ShowUpdateAllPercentEvent
		{
			add{ ShowUpdateAllPercentCallback+=value;}
			remove{ ShowUpdateAllPercentCallback-=value;}
		}
		private void ShowUpdateAllPercent(int num)
		{
			//引发事件
			if (ShowUpdateAllPercentCallback!=null)
			{
				ShowUpdateAllPercentCallback(num);
			}
		}
		public event UpdateOverHandle On_UpdateOverEvent
		{
			add{ UpdateOverCallback+=value;}
			remove{ UpdateOverCallback-=value;}

		}
		//升级任务完成
		private void UpdateOver()
		{
			//覆盖更新文件到主目录
			try
			{
				// The copy includes the downloaded UpdateList.xml, so the local list now matches
				// the server's for the next check. The callback runs only after the copy and the
				// deletion succeed.
				CopyFile(tempUpdatePath, Application.StartupPath);
				Directory.Delete(tempUpdatePath,true);//删除临时目录

			}
			catch(Exception e)
			{
				throw new Exception("更新文件复制失败，" + e.Message);
			}
			//引发事件，提示UI作相应的操作
			if (UpdateOverCallback != null)
			{
				UpdateOverCallback();
			}
		}
       
		//Kernel32.dll，非托管类
		[System.Runtime.InteropServices.DllImport("Kernel32")]
		private extern static Boolean CloseHandle(IntPtr handle);
	}
}
