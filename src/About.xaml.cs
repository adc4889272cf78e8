namespace PwConverter
{
    /// <summary>
    /// About.xaml 的交互逻辑
    /// </summary>
    public partial class About : AnimationBorder
    {
        public About()
        {
            InitializeComponent();
        }
        
        private void AboutWindowLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Data.Binding bind = new System.Windows.Data.Binding("RegistedName");
            bind.Source = PwConverter.Properties.Settings.Default;
            this.m_Copyright.SetBinding(System.Windows.Controls.TextBlock.TextProperty, bind);
            this.m_Versioninfo.Text = "云p3 视频转码软件" + this.AssemblyFileVersion();
        }

        public string AssemblyFileVersion()
		{
            object[] attributes = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyFileVersionAttribute), false);
			// With no AssemblyFileVersionAttribute on the assembly, the version is empty and the
			// label shows on its own.
			if (attributes.Length == 0)
			{
                return "";
			}
            return ((System.Reflection.AssemblyFileVersionAttribute)attributes[0]).Version;
		}
    }
}
