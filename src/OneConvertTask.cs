/*
 * Wraps one conversion run by the native Convertor.dll library and exposes its state, file names
 * and progress to bindings through PropertyChanged. StartConvert gives the library a weak handle
 * to this object and the static Callback, and the library reports back as a pair of type and
 * parameter strings. The Convert_TranscodeInit report supplies the session handle at once, while
 * every other report is queued onto the task list's dispatcher and handled by OnConvertReport.
 * That method updates progress and state, writes to the log, and on finish or failure calls the
 * task list's Schedule.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace PwConverter
{
    public class OneConvertTask : System.ComponentModel.INotifyPropertyChanged
    {
        public static readonly int MAXCONVERTTASK = 1;

        /// <summary>
        /// The library passes back the inst pointer it was given, plus two pointers that Callback
        /// reads as UTF-16 strings.
        /// </summary>
        [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate int FunctionDelegate_ConvertCallback(IntPtr inst, IntPtr _type, IntPtr _param);
        [System.Runtime.InteropServices.DllImport("Convertor.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern IntPtr MediaConvert_Start(IntPtr inst, FunctionDelegate_ConvertCallback cb, ref _CONVERTCONTEXT _context);
        [System.Runtime.InteropServices.DllImport("Convertor.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern bool MediaConvert_Stop(IntPtr h);
        [System.Runtime.InteropServices.DllImport("Convertor.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern int GetMediaInfo(ref _MEDIAINFO info);
        
        /// <summary>
        /// Weak handle whose IntPtr form is the inst argument, both to MediaConvert_Start and to
        /// every callback; it is freed only in the finalizer.
        /// </summary>
        private System.Runtime.InteropServices.GCHandle m_gch;
        protected _CONVERTCONTEXT m_TaskContext;
        protected TaskList m_TaskList;
        protected Log m_log;
        /// <summary>
        /// Kept in a field so the delegate stays reachable for the task's lifetime, because the
        /// library keeps its function pointer after MediaConvert_Start returns.
        /// </summary>
        private FunctionDelegate_ConvertCallback m_pfunc = new FunctionDelegate_ConvertCallback(Callback);
        /// <summary>
        /// Native session handle; Zero means none. It is set by the Convert_TranscodeInit callback
        /// and cleared by StopConvert, the finish report and the finalizer.
        /// </summary>
        private IntPtr m_hConvert = IntPtr.Zero;
        private string m_state;
        private string m_filename;
        private string m_targetfilename;
        private double m_pbvalue;
        private string m_pbvaluetxt;

        /// <summary>
        /// A new task starts as Waiting with "0%" shown; nothing native is called until
        /// StartConvert.
        /// </summary>
        public OneConvertTask(TaskList _tasklist, Log _log, string Src, string Des)
        {
            FileName = Src;
            TargetFileName = Des;
            PbValue = 0;
            PbValuetxt = PbValue.ToString()+"%";
            m_State = "Waiting";
            m_hConvert = IntPtr.Zero;

            // The handle gives the library an opaque pointer that Callback turns back into this
            // instance. It is weak, so a task that is no longer listed can be finalized.
            m_gch = System.Runtime.InteropServices.GCHandle.Alloc(this, System.Runtime.InteropServices.GCHandleType.Weak);
            m_TaskList = _tasklist;
            m_log = _log;
        }

        /// <summary>
        /// Stops a session that is still open, then frees the weak handle.
        /// </summary>
        ~OneConvertTask()
        {
            if (IntPtr.Zero != m_hConvert)
            {
                MediaConvert_Stop(m_hConvert);
                m_hConvert = IntPtr.Zero;
            }
            m_gch.Free();
        }

        public virtual bool StartConvert()
        {
            // Creates the output folder, along with any missing parent folders, when it does not
            // exist.
            if (!Directory.Exists(TaskSetting.GetOutputPath()))
            {
                Directory.CreateDirectory(TaskSetting.GetOutputPath());
            }
            // The session handle is taken from the Convert_TranscodeInit callback, not from this
            // return value. The task is Running from here on, so a Schedule or a delete before
            // Convert_TranscodeStart arrives sees it as started.
            MediaConvert_Start(System.Runtime.InteropServices.GCHandle.ToIntPtr(m_gch), m_pfunc, ref m_TaskContext);
            m_State = "Running";
            m_log.Show("Task Start: " + FileName);
            return true;
        }

        /// <summary>
        /// Does nothing here. OnConvertReport calls it after marking the task Finished and before
        /// stopping the session.
        /// </summary>
        public virtual void RenameTargetFile()
        {

        }

        public virtual bool StopConvert()
        {
            // Returns true only when a session handle was held. A Waiting task, one whose init
            // report has not arrived yet, or one already finished returns false and logs nothing.
            bool bRet = false;
            if (IntPtr.Zero != m_hConvert)
            {
                MediaConvert_Stop(m_hConvert);
                m_hConvert = IntPtr.Zero;
                bRet = true;
                m_log.Show("Task Stop: " + FileName);
            }

            return bRet;
        }

        public string GetState()
        {
            return m_State;
        }

        #region property
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Named like a field, but it is a bound property. Like the other setters, it raises
        /// PropertyChanged only on a real change, so setting Running again from
        /// Convert_TranscodeStart is silent.
        /// </summary>
        public string m_State
        {
            set
            {
                if (value == m_state)
                {
                    return;
                }
                m_state = value;
                this.FirePropertyChanged("m_State");
            }
            get
            {
                return m_state;
            }
        }
        public string FileName
        {
            set
            {
                if (value == m_filename)
                {
                    return;
                }
                m_filename = value;
                this.FirePropertyChanged("FileName");
            }
            get
            {
                return m_filename;
            }
        }
        public string TargetFileName
        {
            set
            {
                if (value == m_targetfilename)
                {
                    return;
                }
                m_targetfilename = value;
                this.FirePropertyChanged("TargetFileName");
            }
            get
            {
                return m_targetfilename;
            }
        }
        public double PbValue
        {
            set
            {
                if (value == m_pbvalue)
                {
                    return;
                }
                m_pbvalue = value;
                this.FirePropertyChanged("PbValue");
            }
            get
            {
                return m_pbvalue;
            }
        }
        public string PbValuetxt
        {
            set
            {
                if (value == m_pbvaluetxt)
                {
                    return;
                }
                m_pbvaluetxt = value;
                this.FirePropertyChanged("PbValuetxt");
            }
            get
            {
                return m_pbvaluetxt;
            }
        }
        private void FirePropertyChanged(string propertyName)
        {
            if (null != PropertyChanged)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
        /// <summary>
        /// Runs on the task list's dispatcher thread. Report types not listed here are ignored.
        /// </summary>
        private void OnConvertReport(string type, string param)
        {
            switch (type)
            {
                case "Convert_TranscodeStart":
                    m_State = "Running";
                    break;

                case "Convert_Transcoding":
                    // The param is percent text read with the invariant culture: "42.5" gives 42.5
                    // and shows "42.5%". Non-numeric text throws on the UI thread.
                    PbValue = Convert.ToDouble(param, System.Globalization.CultureInfo.InvariantCulture);
                    PbValuetxt = PbValue.ToString()+"%";
                    break;

                // Progress, state and the rename hook come before the session is stopped and the
                // handle cleared, and Schedule is called last, when this task already reads
                // Finished.
                case "Convert_TranscodeFinished":
                    PbValue = 100;
                    PbValuetxt = PbValue.ToString() + "%";
                    m_State = "Finished";
                    this.RenameTargetFile();

                    MediaConvert_Stop(m_hConvert);
                    m_hConvert = IntPtr.Zero;
                    m_log.Show("Task Finished: " + FileName + ": convert finished.");
                    m_TaskList.Schedule();
                    break;

                // The failure cases set Error and call Schedule but keep m_hConvert, so a later
                // StopConvert or the finalizer still stops that session.
                case "Convert_TranscodeFailed":
                    m_State = "Error";
                    m_log.Show("Task Error: " + FileName + ": convert failed.");
                    m_TaskList.Schedule();
                    break;

                case "Convert_FormatError":
                    m_State = "Error";
                    m_log.Show("Task Error: " + FileName + ": format error.");
                    m_TaskList.Schedule();
                    break;

                case "Convert_LogReport":
                    m_log.Show("Task log: " + param);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// The method is static so the delegate the library holds is not bound to an instance; the
        /// task is recovered from the weak handle's Target.
        /// </summary>
        private static int Callback(IntPtr inst, IntPtr _type, IntPtr _param)
        {
            System.Runtime.InteropServices.GCHandle gch = System.Runtime.InteropServices.GCHandle.FromIntPtr(inst);
            OneConvertTask _this = (OneConvertTask)(gch.Target);

            string _callbackString = System.Runtime.InteropServices.Marshal.PtrToStringUni(_param);
            string _callbackType = System.Runtime.InteropServices.Marshal.PtrToStringUni(_type);
            // The init report is handled at once on the library's calling thread, and its param is
            // the raw session handle rather than text. Every other report is posted to the
            // dispatcher with BeginInvoke.
            if (_callbackType == "Convert_TranscodeInit")
            {
                _this.m_hConvert = _param;
            }
            else
            {
                _this.m_TaskList.Dispatcher.BeginInvoke(new Action(
                () =>
                {
                    _this.OnConvertReport(_callbackType, _callbackString);
                }));
            }
            return 0;
        }
    }
}
