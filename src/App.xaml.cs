/*
 * Startup handler that logs any unhandled exception, then checks for an update before opening the
 * main window. It loads AutoUpdate.exe from the current directory by reflection and asks its
 * manager whether an update is pending. If one is, it starts the updater and shuts down; otherwise
 * it shows MainWindow. Any exception during this is logged and ends the application.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using AutoUpdateInterface;

namespace WindDataVisual
{
	public partial class App : Application
	{
		private void Application_Startup(object sender, StartupEventArgs e)
		{
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(delegate(object s, UnhandledExceptionEventArgs args)
			{
				cGlobe_Log.Error(cGlobe_Log.GetMethodInfo() + "异常退出");
			});
			try
			{
				InterfaceAutoUpdateMng updateMng = null;
				string updaterPath = Environment.CurrentDirectory + "\\AutoUpdate.exe";
				if (File.Exists(updaterPath))
				{
					updateMng = Assembly.LoadFrom(updaterPath).CreateInstance("AutoUpdate.AUpdateMng") as InterfaceAutoUpdateMng;
				}
				bool needUpdate = updateMng != null && updateMng.IsUpdate();
				if (needUpdate)
				{
					Process updater = new Process();
					updater.StartInfo.FileName = updaterPath;
					updater.StartInfo.UseShellExecute = false;
					updater.Start();
					Application.Current.Shutdown();
				}
				else
				{
					MainWindow mainWindow = new MainWindow();
					mainWindow.Show();
				}
			}
			catch (Exception ex)
			{
				cGlobe_Log.Error(cGlobe_Log.GetMethodInfo() + ex.Message);
				Application.Current.Shutdown();
			}
		}
	}
}
