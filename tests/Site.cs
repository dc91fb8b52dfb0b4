/*
 * Serves a folder over HTTP on a free loopback port for the update tests. The constructor starts
 * the listener and one background thread that answers requests one at a time until Dispose closes
 * the listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Teldevel.Public.AutoUpdate.Tests
{
	/// <summary>
	/// 测试用更新站点：在127.0.0.1上以HttpListener提供一个目录的文件（GET和HEAD，带Content-Length）
	/// </summary>
	public class Site : IDisposable
	{
		private HttpListener listener=new HttpListener();
		public string Url;

		public Site(string folder)
		{
			Url="http://127.0.0.1:"+FreePort();
			listener.Prefixes.Add(Url+"/");
			listener.Start();
			new Thread(delegate()
			{
				// Closing the listener makes GetContext throw, which ends the loop; the empty
				// catch keeps that quiet.
				try
				{
					while (true)
					{
						HttpListenerContext context=listener.GetContext();
						// The URL path maps straight into the folder, so /docs/readme.txt reads
						// docs/readme.txt.
						string file=Path.Combine(folder, context.Request.Url.AbsolutePath.TrimStart('/'));
						bool found=File.Exists(file);
						byte[] data=found ? File.ReadAllBytes(file) : new byte[0];
						// A directory path, such as the site root, answers 200 with an empty body;
						// anything else missing gets 404.
						context.Response.StatusCode=found || Directory.Exists(file) ? 200 : 404;
						context.Response.ContentLength64=data.Length;
						if (context.Request.HttpMethod!="HEAD") context.Response.OutputStream.Write(data,0,data.Length);
						context.Response.Close();
					}
				}
				catch
				{
				}
			}) { IsBackground=true }.Start();
		}

		/// <summary>
		/// 本机一个空闲端口（关闭后也可作为无法连接的地址）
		/// </summary>
		public static int FreePort()
		{
			// Port 0 lets the system choose. Stopping releases the port, though another process
			// could take it before use.
			TcpListener tcp=new TcpListener(IPAddress.Loopback, 0);
			tcp.Start();
			int port=((IPEndPoint)tcp.LocalEndpoint).Port;
			tcp.Stop();
			return port;
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
