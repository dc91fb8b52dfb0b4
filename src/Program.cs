/*
 * Runs one console update pass: an AppUpdater gets its message, per-file percent, overall percent
 * and finish events written to the console, then AutoUpdate runs and the using block disposes it.
 */
using System;

namespace Teldevel.Public.AutoUpdate
{
	/// <summary>
	/// AutoUpdate.exe 启动类
	/// </summary>
	public class Program
	{
		/// <summary>
		/// 自动更新程序目录中的文件，把消息和进度写到控制台
		/// </summary>
		public static void Main()
		{
			using (AppUpdater updater=new AppUpdater())
			{
				updater.On_ShowMessageEvent+=new AppUpdater.ShowMessageHandle(Console.WriteLine);
				updater.On_ShowUpdatePercentEvent+=delegate(int num){ Console.WriteLine("当前文件：{0}%",num); };
				updater.On_ShowUpdateAllPercentEvent+=delegate(int num){ Console.WriteLine("总进度：{0}%",num); };
				updater.On_UpdateOverEvent+=delegate(){ Console.WriteLine("更新结束！"); };
				updater.AutoUpdate();
			}
		}
	}
}
