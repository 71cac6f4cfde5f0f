// Stands in for MahApps.Metro (MahApps.Metro.Controls.MetroWindow): a WPF window with the title
// bar settings that the project sets.
using sw = System.Windows;
using swc = System.Windows.Controls;
using swm = System.Windows.Media;

namespace MahApps.Metro.Controls
{
	public class MetroWindow : sw.Window
	{
		public swm.Brush WindowTitleBrush { get; set; }

		public swm.Brush NonActiveWindowTitleBrush { get; set; }

		public swm.Brush OverrideDefaultWindowCommandsBrush { get; set; }

		public swm.Brush TitleForeground { get; set; }

		public swm.Brush GlowBrush { get; set; }

		public swc.CharacterCasing TitleCharacterCasing { get; set; }

		public int TitleBarHeight { get; set; } = 30;

		public bool ShowTitleBar { get; set; } = true;

		public bool ShowIconOnTitleBar { get; set; } = true;

		public bool ShowMinButton { get; set; } = true;

		public bool ShowMaxRestoreButton { get; set; } = true;

		public bool ShowCloseButton { get; set; } = true;

		public bool IsMaxRestoreButtonEnabled { get; set; } = true;

		public bool ShowDialogsOverTitleBar { get; set; } = true;

		/// <summary>
		/// With no window style the window has no frame and no title bar.
		/// </summary>
		public bool UseNoneWindowStyle
		{
			get => WindowStyle == sw.WindowStyle.None && !ShowTitleBar;
			set
			{
				if (value)
				{
					WindowStyle = sw.WindowStyle.None;
					ShowTitleBar = false;
				}
			}
		}
	}
}
