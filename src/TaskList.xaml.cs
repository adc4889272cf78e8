/*
 * Keeps the list of conversion tasks that the list view displays, and runs them as a queue. Each
 * file picked in the open dialog becomes a video conversion task, and Schedule is called after
 * each add and each single delete; Schedule starts the first Waiting task while fewer than
 * OneConvertTask.MAXCONVERTTASK tasks are Running. Deleting a task stops it first if it is
 * Running. The right-click menu is rebuilt on every right click, based on whether the list is
 * empty and whether anything is selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using System.Collections.ObjectModel;

namespace PwConverter
{
    /// <summary>
    /// TaskList.xaml 的交互逻辑
    /// </summary>
    /// 
    public partial class TaskList : AnimationBorder
    {
        /// <summary>
        /// Given to every task this list creates; it stays null until SetLog is called.
        /// </summary>
        private Log m_log;
        
        
        public TaskList()
        {
            InitializeComponent();
            // Created here so the collection already exists when Window_Loaded binds the view to
            // it.
            m_Tasks = new ObservableCollection<OneConvertTask>();
        }

        public void SetLog(Log _log)
        {
            m_log  = _log;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The view is bound only once; assigning a new collection to m_Tasks later leaves the
            // view showing the old one.
            myListView.ItemsSource = m_Tasks;
        }

        /// <summary>
        /// Mode -1 is for an empty list and offers only "add". Mode 0 has items but no selection
        /// and adds "delete all". Mode 1 has a selection and also offers "delete". Headers are read
        /// from the resources each time, so they follow the current language.
        /// </summary>
        private ContextMenu CreateRightClickMenu(int mode)
        {
            ContextMenu _ContextMenu = new System.Windows.Controls.ContextMenu();
            MenuItem _MenuItem;
            if (mode == 0)
            {
                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_AddNewTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(OpenFile_Click);
                _ContextMenu.Items.Add(_MenuItem);
                
                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_DeleteAllTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(DeleteAll_Click);
                _ContextMenu.Items.Add(_MenuItem);
                return _ContextMenu;
            }
            if(mode == 1)
            {
                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_AddNewTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(OpenFile_Click);
                _ContextMenu.Items.Add(_MenuItem);

                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_DeleteTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(Delete_Click);
                _ContextMenu.Items.Add(_MenuItem);

                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_DeleteAllTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(DeleteAll_Click);
                _ContextMenu.Items.Add(_MenuItem);
                return _ContextMenu;
            }
            if(mode == -1)
            {
                _MenuItem = new MenuItem();
                _MenuItem.Header = Application.Current.Resources["ids_AddNewTask"] as string;
                _MenuItem.Click += new RoutedEventHandler(OpenFile_Click);
                _ContextMenu.Items.Add(_MenuItem);
                return _ContextMenu;
            }
            // Any other mode returns null, which clears the control's context menu.
            return null;
        }

        private void ListView_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The mode is chosen from the list contents at the moment the button is released.
            if (this.myListView.Items.Count <= 0)
            {
                this.ContextMenu = CreateRightClickMenu(-1);
                return;
            }
            if(this.myListView.SelectedItems.Count <= 0)
            {
                this.ContextMenu = CreateRightClickMenu(0);
                return;
            }
            this.ContextMenu = CreateRightClickMenu(1);
        }

        public void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "Media Files (*.3gp;*.avi;*.dat;*.divx;*.mkv;*.mov;*.mp4;*.mpg;*.vob;*.wmv;*.mp3;*.wma)|*.3gp;*.avi;*.dat;*.divx;*.mkv;*.mov;*.mp4;*.mpg;*.vob;*.wmv;*.mp3;*.wma|All files (*.*)|*.*";
            dlg.Multiselect = true;
            if (dlg.ShowDialog() == true)
            {
                foreach (string fileName in dlg.FileNames)
                {
                    // One task per selected file; the same path is passed for both path arguments.
                    OneConvertTask task = new OneVideoConvertTask(this, m_log, fileName, fileName);

                    m_Tasks.Add(task);


                    // Each call starts at most one Waiting task, so one call per added file gives
                    // each new task its own chance to start.
                    Schedule();

                }
            }
        }
        public void Delete_Click(object sender, RoutedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected; DeleteOneTask then matches no task and
            // removes nothing. With several items selected, only the first is deleted.
            DeleteOneTask(myListView.SelectedIndex, true);
        }

        public void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            // Removes index 0 again and again until the list is empty. Nothing is scheduled,
            // because no tasks are left.
            while (DeleteOneTask(0, false)) { }
        }


        private bool DeleteOneTask(int _index,bool ifSchedule)
        {
            // Tests the index against the view's item count, which mirrors m_Tasks once the view
            // is bound. It returns true whenever the index is in range, even if no task was
            // removed.
            if(myListView.Items.Count > _index)
            {
                
                OneConvertTask task = null;
                // Picks the element whose position in m_Tasks equals the index.
                foreach (OneConvertTask _task in m_Tasks)
                {
                    if (m_Tasks.IndexOf(_task) == _index)
                        task = _task;
                }

                if(task != null)
                {
                    // A Running task is stopped before it is removed; a Waiting task is just
                    // removed.
                    if (task.GetState() == "Running")
                    {
                        task.StopConvert();
                    }

                    m_Tasks.Remove(task);
                    // After a single delete, scheduling lets a freed running slot go to the next
                    // Waiting task.
                    if(ifSchedule)
                        Schedule();

                }

                return true;
            }
            return false;
        }


        public bool IsExistOngoingTask()
        {
            foreach (OneConvertTask _task in m_Tasks)
            {
                if (_task.GetState() == "Running" || _task.GetState() == "Waiting")
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Starts at most one task per call: the first Waiting task in list order, and only while
        /// fewer than MAXCONVERTTASK tasks are Running. Callers run this after each add and each
        /// single delete to keep the queue moving.
        /// </summary>
        public void Schedule()
        {
            int runcount = 0;
            OneConvertTask newtask = null;
            // The scan remembers the first Waiting task and counts Running tasks, reading m_State
            // directly.
            foreach (OneConvertTask _task in m_Tasks)
            {
                if (newtask == null && "Waiting" == _task.m_State)
                {
                    newtask = _task;
                }
                if ("Running" == _task.m_State)
                {
                    runcount++;
                    // Once the limit is reached no task can start, so the rest of the list is
                    // skipped.
                    if (runcount >= OneConvertTask.MAXCONVERTTASK)
                        break;
                }
            }

            // For example, with a limit of 2: [Running, Waiting, Waiting] gives runcount 1, so the
            // first Waiting task starts. [Running, Running, Waiting] breaks at 2, so nothing
            // starts.
            if(newtask != null && runcount < OneConvertTask.MAXCONVERTTASK)
            {
                newtask.StartConvert();
            }
        }


        public ObservableCollection<OneConvertTask> m_Tasks
        {
            get;
            set;
        }

    }
}
