/*
 * Allows one running instance: startup claims a named system mutex and, if another process holds
 * it, shows a localized message and exits.
 */
using System.Windows;
using System.Threading;

namespace PwConverter
{
	/// <summary>
	/// App.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class App : Application
	{
		Mutex m_AppMutex;

		protected override void OnStartup(StartupEventArgs e)
		{
			bool mutexCreated = false;
			m_AppMutex = new Mutex(true, "PwConverter_Mutex", out mutexCreated);
			if (mutexCreated == false)
			{
				MessageBox.Show(Application.Current.Resources["ids_Message_alreadyrun"] as string);
				System.Windows.Application.Current.Shutdown();
				// Skips base startup after shutdown.
				return;
			}

			base.OnStartup(e);
		}
	}
}
