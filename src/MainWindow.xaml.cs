/*
 * Hosts four pages (task list, settings, log and about) and switches between them from the
 * navigation list and the menu. A switch runs in two steps: NavList_SelectionChanged animates the
 * current page out and records the new index in m_WhoIsActive, then the page's _EndChanged handler
 * hides it and BeginTurns shows and animates the page that index names. The window also applies
 * and saves the interface language, opens the output folder, and shows the remaining trial count.
 * Closing asks first when tasks are still running or waiting, and removes them all if the user
 * agrees.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PwConverter
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    /// 

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Index of the page shown, or being switched to: 0 task list, 1 settings, 2 log, 3 about.
        /// It matches the navigation list's indexes and the cases in BeginTurns.
        /// </summary>
        private int m_WhoIsActive;

        public MainWindow()
        {
            InitializeComponent();

            // These run after InitializeComponent because each of them uses named elements that
            // the XAML creates.
            CreateMenu();
            CreateNavs();
            CreateTaskList();
        }

        private void WindowRendered(object sender, EventArgs e)
        {
        }

        private void Window_LayoutUpdated(object sender, EventArgs e)
        {
            // LayoutUpdated fires after every layout pass, so the trial text is refreshed often;
            // while registered, each refresh also saves the settings again through CheckRegisted.
            ShowRegisterInfo();
        }
        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A task counts as ongoing while it is Running or Waiting.
            if(m_myTaskList.IsExistOngoingTask())
            {
                if(System.Windows.MessageBox.Show(Application.Current.Resources["ids_Message_still_ongoing"] as string,"PwConverter",MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // DeleteAll_Click stops the running tasks and empties the list; e.Cancel stays
                    // false, so the window then closes.
                    m_myTaskList.DeleteAll_Click(sender,null);
                }else
                {
                    e.Cancel = true;
                }
            }
        }

        private void LoadLanguage(int _index)
        {
            // 0 loads Chinese and 1 loads English. Any other index changes nothing: not the
            // resource dictionary, the menu checks or the saved setting. SetLanguage saves the
            // choice, so CreateMenu restores it on the next start.
            if ( 0 == _index)
            {
                TaskSetting.LoadLanguageFile(@"\langs\zh-cn.xaml");
                m_LangChineseMenu.IsChecked = true;
                m_LangEnglishMenu.IsChecked = false;
                TaskSetting.SetLanguage(0);
            }
            else if ( 1 == _index)
            {
                TaskSetting.LoadLanguageFile(@"\langs\en-us.xaml");
                m_LangChineseMenu.IsChecked = false;
                m_LangEnglishMenu.IsChecked = true;
                TaskSetting.SetLanguage(1);
            }
        }

        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            // Shows the task page before the dialog opens so the new tasks are visible. If that
            // page is already active, the switch call returns at once.
            m_myNavList.m_myListBox.SelectedIndex = 0;
            NavList_SelectionChanged(0);
            m_myTaskList.OpenFile_Click(sender, e);
        }

        private void ViewFile_Click(object sender, RoutedEventArgs e)
        {
            // GetOutputPath adds a trailing backslash; Process.Start on a folder path opens it in
            // the shell.
            if(Directory.Exists(TaskSetting.GetOutputPath()))
            {
                System.Diagnostics.Process.Start(TaskSetting.GetOutputPath());
            }else
            {
                System.Windows.MessageBox.Show(Application.Current.Resources["ids_Message_nooutputdir"] as string);
            }
        }

        private void FileExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void NavTask_Click(object sender, RoutedEventArgs e)
        {
            // Setting SelectedIndex keeps the navigation highlight in step. If that change also
            // reaches NavList_SelectionChanged through the callback, the later of the two calls
            // stops at its equality check.
            m_myNavList.m_myListBox.SelectedIndex = 0;
            NavList_SelectionChanged(0);
        }
        private void NavFolder_Click(object sender, RoutedEventArgs e)
        {
            m_myNavList.m_myListBox.SelectedIndex = 1;
            NavList_SelectionChanged(1);
        }
        private void NavLog_Click(object sender, RoutedEventArgs e)
        {
            m_myNavList.m_myListBox.SelectedIndex = 2;
            NavList_SelectionChanged(2);
        }
        private void About_Click(object sender, RoutedEventArgs e)
        {
            m_myNavList.m_myListBox.SelectedIndex = 3;
            NavList_SelectionChanged(3);
        }

        private void LanguagesEnglish_Click(object sender, RoutedEventArgs e)
        {
            LoadLanguage(1);
        }
        private void LanguagesChinese_Click(object sender, RoutedEventArgs e)
        {
            LoadLanguage(0);
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            
        }



        public void CreateMenu()
        {
            // The task page is active at start, so its menu item starts checked.
            m_NavMenuTask.IsChecked = true;
            LoadLanguage(TaskSetting.GetLanguage());
        }

        public void CreateNavs()
        {
            // The navigation list reports each new selection index through this callback.
            m_myNavList.SetCallback(NavList_SelectionChanged);
        }

        public void CreateTaskList()
        {
            // 0 matches the task page, which is the page shown at start.
            m_WhoIsActive = 0;

            // The task list passes this log to every task it creates afterwards.
            m_myTaskList.SetLog(m_myLog);
        }




        /// <summary>
        /// Only the page being left is animated here, and m_WhoIsActive is updated at once. The
        /// matching _EndChanged handler hides that page and then shows the new one from
        /// m_WhoIsActive. If the new index is chosen again mid-animation, the first check returns
        /// and the pending switch still finishes. A cleared selection (-1) keeps the current page.
        /// </summary>
        private void NavList_SelectionChanged(int _index)
        {
            if (m_WhoIsActive == _index || _index < 0)
            {
                return;
            }

            switch (m_WhoIsActive)
            {
                case 0:
                    // The handler runs when the out-animation finishes; that handler then hides
                    // this page.
                    m_myTaskList.StartOutAnimation(new EventHandler(TaskList_EndChanged));
                    m_NavMenuTask.IsChecked = false;
                    break;
                case 1:
                    m_myTaskSetting.StartOutAnimation(new EventHandler(TaskSetting_EndChanged));
                    m_NavMenuSetting.IsChecked = false;
                    break;
                case 2:
                    m_myLog.StartOutAnimation(new EventHandler(Log_EndChanged));
                    m_NavMenuLog.IsChecked = false;
                    break;
                case 3:
                    m_myAbout.StartOutAnimation(new EventHandler(About_EndChanged));
                    m_NavMenuAbout.IsChecked = false;
                    break;
                default:
                    return;
            }
            // Set before the animation ends, because BeginTurns reads it to choose the page to
            // show.
            m_WhoIsActive = _index;
        }


        private void TaskList_EndChanged(object sender, EventArgs e)
        {
            // Runs when the task list's out-animation ends: it hides the list, then shows the
            // chosen page.
            m_myTaskList.Visibility = Visibility.Hidden;
            BeginTurns();
        }

        private void TaskSetting_EndChanged(object sender, EventArgs e)
        {
            m_myTaskSetting.Visibility = Visibility.Hidden;
            
            BeginTurns();
        }

        private void Log_EndChanged(object sender, EventArgs e)
        {
            m_myLog.Visibility = Visibility.Hidden;
            BeginTurns();
        }
        private void About_EndChanged(object sender, EventArgs e)
        {
            m_myAbout.Visibility = Visibility.Hidden;
            BeginTurns();
        }
        private void BeginTurns()
        {
            // Shows the page that m_WhoIsActive names at the moment the out-animation finishes,
            // plays its in-animation and checks its menu item. An index outside 0 to 3 shows
            // nothing.
            switch (m_WhoIsActive)
            {
                case 0:
                    m_myTaskList.Visibility = Visibility.Visible;
                    m_myTaskList.StartInAnimation();
                    m_NavMenuTask.IsChecked = true;
                    break;
                case 1:
                    m_myTaskSetting.Visibility = Visibility.Visible;
                    m_myTaskSetting.StartInAnimation();
                    m_NavMenuSetting.IsChecked = true;
                    break;
                case 2:
                    m_myLog.Visibility = Visibility.Visible;
                    m_myLog.StartInAnimation();
                    m_NavMenuLog.IsChecked = true;
                    break;
                case 3:
                    m_myAbout.Visibility = Visibility.Visible;
                    m_myAbout.StartInAnimation();
                    m_NavMenuAbout.IsChecked = true;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Shows the trial runs left while not registered, and nothing once registered.
        /// </summary>
        private void ShowRegisterInfo()
        {
            // Checks the stored name and code; a successful check writes them back and saves the
            // settings.
            if (TaskSetting.CheckRegisted())
            {
                m_WarningTimesLeft.Text = "";
            }
            else
            {
                // For example, with 5 runs left the text is the localized label followed by "5".
                m_WarningTimesLeft.Text = (Application.Current.Resources["ids_TrialTimesLeft"] as string) + TaskSetting.GetRegisterRemainTimes();
            }
        }

    }

}
