/*
 * Forwards list selection changes to a callback the owner registers through SetCallback, passing
 * the new selected index.
 */
using System.Windows;
using System.Windows.Controls;

namespace PwConverter
{
	/// <summary>
	/// NavList.xaml에 대한 상호 작용 논리
	/// </summary>
	public partial class NavList : UserControl
	{
		public FunctionDelegate_NavChange m_pFunc;

		public NavList()
		{
			InitializeComponent();
		}

		public void NavList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (m_pFunc != null)
			{
				// SelectedIndex is -1 when the selection is cleared.
				m_pFunc(m_myListBox.SelectedIndex);
			}
		}
		
		public void SetCallback(FunctionDelegate_NavChange funcptr)
		{
			m_pFunc = funcptr;
		}
	}
}
