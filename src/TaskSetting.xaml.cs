/*
 * Runs the settings page and provides static helpers over Properties.Settings.Default. The
 * constructor makes sure the output folder exists, applies the saved output-format preset and
 * decrements the trial counter once. The static helpers read and save the output path, language,
 * trial count and registration state. They also build _MEDIAINFO structures for video and audio
 * conversion, using fixed codec names and the size and bitrate that the current preset wrote into
 * the settings. Every change is saved immediately.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PwConverter
{
    /// <summary>
    /// TaskSetting.xaml 的交互逻辑
    /// </summary>
    public partial class TaskSetting : AnimationBorder
    {

        /// <summary>
        /// Preset 0 writes 240x320, scale 0.75 and 480000 video bitrate; preset 1 writes 128x160,
        /// scale 0.8 and 320000. Each call saves the settings and checks the matching radio button;
        /// any other index changes nothing.
        /// </summary>
        private void prepare_out_format()
        {
            if(0 == Properties.Settings.Default.SettingOutFormat)
            {
                Properties.Settings.Default.VideoWidth = 240;
                Properties.Settings.Default.VideoHeight = 320;
                Properties.Settings.Default.VideoScale = 0.75f;
                Properties.Settings.Default.vBitrate = 480000;
                Properties.Settings.Default.Save();
                myOutFormat0.IsChecked = true;

            }else if(1 == Properties.Settings.Default.SettingOutFormat)
            {
                Properties.Settings.Default.VideoWidth = 128;
                Properties.Settings.Default.VideoHeight = 160;
                Properties.Settings.Default.VideoScale = 0.8f;
                Properties.Settings.Default.vBitrate = 320000;
                Properties.Settings.Default.Save();
                myOutFormat1.IsChecked = true;
            }
        }

        public TaskSetting()
        {
            InitializeComponent();

            // With no saved folder, PwConverter under the user's Documents folder is created if
            // needed and then saved as the output folder.
            if (Properties.Settings.Default.SettingOutdir == string.Empty)
            {
                string _path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\PwConverter";
                if (!Directory.Exists(_path))
                {
                    Directory.CreateDirectory(_path);
                }
                Properties.Settings.Default.SettingOutdir = _path;

                Properties.Settings.Default.Save();
            }else
            {
                // A saved folder that no longer exists is created again.
                if (!Directory.Exists(Properties.Settings.Default.SettingOutdir))
                {
                    Directory.CreateDirectory(Properties.Settings.Default.SettingOutdir);
                }
            }

            myOutputDir_TextBox.Text = Properties.Settings.Default.SettingOutdir;

            prepare_out_format();

            // Counts down by one for each construction and stops at 0. The value -1, which
            // registration sets, is not above 0 and so stays unchanged.
            if(Properties.Settings.Default.RegisterRemainTimes > 0)
            {
                Properties.Settings.Default.RegisterRemainTimes = Properties.Settings.Default.RegisterRemainTimes - 1;
                Properties.Settings.Default.Save();
            }
            
        }





        /// <summary>
        /// Copies the UTF-16 code units of str into the buffer. The buffer must hold at least
        /// str.Length elements; later elements keep their value, so "mjpeg" in a new 32-element
        /// array leaves elements 5 to 31 as zero.
        /// </summary>
        public static void string2int16(string str, ref UInt16[] int16buf)
        {
            for (int i = 0; i < str.Length; i++)
            {
                int16buf[i] = str[i];
            }

        }

        //  新建一个对象出去
        public static _MEDIAINFO GetMediaFormatSetting()
        {
            // A new structure on each call: MJPEG video in an AVI container with PCM audio, taking
            // width, height, scale and video bitrate from the current preset.
            _MEDIAINFO MediaInfo = new _MEDIAINFO();

            MediaInfo.aFormat = new UInt16[32];
            string2int16("pcm_s16le", ref MediaInfo.aFormat);
            // 1024 * 8 * 16 = 131072.
            MediaInfo.aBitrate = 1024 * 8 * 16;
            MediaInfo.aChannels = 2;
            MediaInfo.aSamplerate = 22050;
            MediaInfo.aTracks = 1;
            MediaInfo.aVolume = 100;

            MediaInfo.cFormat = new UInt16[32];
            string2int16("avi", ref MediaInfo.cFormat);
            MediaInfo.Duration = 0;
            MediaInfo.EncryptionKey = null;
            MediaInfo.EncryptionType = _ENCRYPTION_TYPE_.ENCRYPTIONTYPE_NULL;
            // 260 zeroed elements; the file name is not filled in here.
            MediaInfo.Filename = new UInt16[260];
            MediaInfo.Filesize = 0;


            // These values were written by prepare_out_format for the selected preset.
            MediaInfo.vBitrate = Properties.Settings.Default.vBitrate;
            MediaInfo.vFormat = new UInt16[32];
            string2int16("mjpeg", ref MediaInfo.vFormat);
            MediaInfo.vFramerate = 13.0f;
            MediaInfo.vHeight = Properties.Settings.Default.VideoHeight;
            MediaInfo.vScale = Properties.Settings.Default.VideoScale;
            MediaInfo.vWidth = Properties.Settings.Default.VideoWidth;

            return MediaInfo;
        }
        //  新建一个对象出去
        public static _MEDIAINFO GetAudioFormatSetting()
        {
            // Audio-only settings: MP3 audio in an MP3 container, with every video field zero.
            _MEDIAINFO MediaInfo = new _MEDIAINFO();

            MediaInfo.aFormat = new UInt16[32];
            string2int16("mp3", ref MediaInfo.aFormat);
            // 128 * 1024 = 131072.
            MediaInfo.aBitrate = 128 * 1024;
            MediaInfo.aChannels = 2;
            MediaInfo.aSamplerate = 44100;
            MediaInfo.aTracks = 1;
            MediaInfo.aVolume = 100;

            MediaInfo.cFormat = new UInt16[32];
            string2int16("mp3", ref MediaInfo.cFormat);
            MediaInfo.Duration = 0;
            MediaInfo.EncryptionKey = null;
            MediaInfo.EncryptionType = _ENCRYPTION_TYPE_.ENCRYPTIONTYPE_NULL;
            MediaInfo.Filename = new UInt16[260];

            MediaInfo.Filesize = 0;

            MediaInfo.vBitrate = 0;
            // Allocated but left all zero, so no video format is named.
            MediaInfo.vFormat = new UInt16[32];
            MediaInfo.vFramerate = 0;
            MediaInfo.vHeight = 0;
            MediaInfo.vScale = 0.0f;
            MediaInfo.vWidth = 0;

            return MediaInfo;
        }


        public static string GetOutputPath()
        {
            //  make sure path end with "\"
            int path_char_num = Properties.Settings.Default.SettingOutdir.Length;
            // Adds a trailing backslash only when one is missing: "D:\Video" becomes "D:\Video\",
            // and "D:\Video\" stays as it is. The setting must not be empty, or Substring throws.
            if (Properties.Settings.Default.SettingOutdir.Substring(path_char_num - 1, 1) == "\\")
            {
                return Properties.Settings.Default.SettingOutdir;
            }
            else
            {
                return Properties.Settings.Default.SettingOutdir + "\\";
            }
        }

        public static bool SetOutputPath(string _path)
        {
            try
            {
                // Checks that the folder can be written by creating and deleting a probe file. Any
                // exception shows a message and leaves the saved folder unchanged.
                File.Create(_path + "\\PwConverter.txt").Close();
                File.Delete(_path + "\\PwConverter.txt");
            }catch(Exception)
            {
                System.Windows.MessageBox.Show(Application.Current.Resources["ids_Message_AdminRight"] as string);
                return false;
            }

            // Saved only after the probe succeeds.
            Properties.Settings.Default.SettingOutdir = _path;
            Properties.Settings.Default.Save();
            return true;
        }

        public static void LoadLanguageFile(string languagefileName)
        {
            // Replaces the first merged dictionary, so one must already exist; the paths passed in
            // are relative to the application.
            Application.Current.Resources.MergedDictionaries[0] = new ResourceDictionary() { Source = new Uri(languagefileName, UriKind.RelativeOrAbsolute) };
        }

        public static int GetLanguage()
        {
                return Properties.Settings.Default.SettingLanguage;
        }
        public static void SetLanguage(int _lang)
        {
            Properties.Settings.Default.SettingLanguage = _lang;
            Properties.Settings.Default.Save();
        }


        public static bool CheckCanrun()
        {
            // The program may run when it is registered or when trial runs remain above 0.
            if (CheckRegisted())
            {
                return true;
            }else if(Properties.Settings.Default.RegisterRemainTimes > 0)
            {
                return true;
            }
            
            return false;
        }

        public static int GetRegisterRemainTimes()
        {
            return Properties.Settings.Default.RegisterRemainTimes;
            
        }
        public static bool CheckRegisted()
        {
            // Checks the stored name and code.
            if (CheckRegisted(Properties.Settings.Default.RegistedName, Properties.Settings.Default.RegistedCode))
            {
                return true;
            }
            return false;
        }

        public static bool CheckRegisted(string _name, string _code)
        {
            bool isCheckedName = false;
            bool isCheckedCode = false;
            // The code must equal either of two stored codes, and the name any of three stored
            // names. The two tests are independent, so any accepted name pairs with any accepted
            // code.
            if (_code == Properties.Settings.Default.Rcode1 || _code == Properties.Settings.Default.Rcode2)
            {
                isCheckedCode = true;
            }

            if (_name == Properties.Settings.Default.Rname1 || _name == Properties.Settings.Default.Rname2 || _name == Properties.Settings.Default.Rname3)
            {
                isCheckedName = true;
            }

            if (isCheckedName && isCheckedCode)
            {
                // -1 marks the copy as registered and keeps the constructor's countdown from
                // changing it; the accepted name and code are stored and saved.
                Properties.Settings.Default.RegisterRemainTimes = -1;
                Properties.Settings.Default.RegistedName = _name;
                Properties.Settings.Default.RegistedCode = _code;
                Properties.Settings.Default.Save();
                return true;
            }

            return false;
        }
        private void myOutputDir_Button_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (SetOutputPath(dialog.SelectedPath))
                {
                    // The text box shows the path as GetOutputPath returns it, with a trailing
                    // backslash.
                    myOutputDir_TextBox.Text = GetOutputPath();
                }
            }
        }

        /// <summary>
        /// Both checks run against the radio buttons' state after the click. The index is then
        /// saved through prepare_out_format.
        /// </summary>
        private void myOutputFormat_Click(object sender, RoutedEventArgs e)
        {
            // If neither button is checked, the saved index stays as it was and prepare_out_format
            // applies it again.
            if(true == myOutFormat0.IsChecked)
            {
                Properties.Settings.Default.SettingOutFormat = 0;
            }
            if(true == myOutFormat1.IsChecked)
            {
                Properties.Settings.Default.SettingOutFormat = 1;
            }
            prepare_out_format();
        }
    }
}
