using System;
using System.IO;

namespace PwConverter
{
    /// <summary>
    /// Converts one media file into an AVI in the output folder, in the output format set now.
    /// </summary>
    public class OneVideoConvertTask : OneConvertTask
    {
        public OneVideoConvertTask(TaskList _tasklist, Log _log, string Src, string Des)
            : base(_tasklist, _log, Src, Des)
        {
            TargetFileName = TaskSetting.GetOutputPath() + Path.GetFileNameWithoutExtension(Des) + ".avi";

            // Every fixed array must have its marshalled size, even where the library fills it.
            m_TaskContext.Src.Filename = new UInt16[260];
            m_TaskContext.Src.cFormat = new UInt16[32];
            m_TaskContext.Src.vFormat = new UInt16[32];
            m_TaskContext.Src.aFormat = new UInt16[32];
            m_TaskContext.Src.EncryptionKey = new Byte[34];
            TaskSetting.string2int16(Src, ref m_TaskContext.Src.Filename);
            GetMediaInfo(ref m_TaskContext.Src);

            m_TaskContext.Des = TaskSetting.GetMediaFormatSetting();
            TaskSetting.string2int16(TargetFileName, ref m_TaskContext.Des.Filename);
            m_TaskContext.Des.EncryptionKey = new Byte[34];
        }
    }
}
