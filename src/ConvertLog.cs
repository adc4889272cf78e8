using System;
using System.IO;

namespace PwConverter
{
    /// <summary>
    /// Appends each log entry, with its date and time, to PwConverter.log in the output folder.
    /// A failure to write throws to the caller.
    /// </summary>
    public class ConvertLog
    {
        public static readonly ConvertLog Instance = new ConvertLog();

        public void Save(string str)
        {
            File.AppendAllText(TaskSetting.GetOutputPath() + "PwConverter.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + str + "\r\n");
        }
    }
}
