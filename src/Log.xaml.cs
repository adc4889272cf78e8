/*
 * Shows each message as a new line in the panel's text box and saves it through ConvertLog. If
 * saving throws, the exception message and a hint about privileges or the output folder are shown
 * instead of being passed on.
 */
namespace PwConverter
{
    /// <summary>
    /// Interaction logic for Log.xaml
    /// </summary>
    public partial class Log : AnimationBorder
    {
        public Log()
        {
            InitializeComponent();
        }

        private void UpdateLogs(string str)
        {
            // The whole text is reassigned on each append, so the box only ever grows.
            this.m_myLogs.Text += str;
            this.m_myLogs.Text += "\r\n";
        }

        public void Show(string str)
        {
            this.UpdateLogs(str);
            try
            {
                ConvertLog.Instance.Save(str);
            }
            catch (System.Exception e)
            {
                this.UpdateLogs(e.Message);
                this.UpdateLogs("You run the program may be non-administrator privileges, or do not set system directory as output directory.");
            }
        }
    }
}
