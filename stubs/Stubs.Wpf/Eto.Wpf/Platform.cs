// Stands in for Eto.Platform.Wpf (Eto.Wpf.Platform): the WPF platform of Eto.Forms, which
// registers the WPF handlers of this assembly. Eto.Forms loads it by the type name
// "Eto.Wpf.Platform, Eto.Wpf".
using Eto.Drawing;
using Eto.Forms;
using Eto.Wpf.Drawing;
using Eto.Wpf.Forms;
using Eto.Wpf.Forms.Cells;
using Eto.Wpf.Forms.Controls;
using Eto.Wpf.Forms.Menu;
using Eto.Wpf.Forms.ToolBar;

namespace Eto.Wpf
{
	public class Platform : Eto.Platform
	{
		public override string ID => "wpf";

		public override bool IsDesktop => true;

		public override bool IsWpf => true;

		/// <summary>
		/// Reports no features in this stub, while the library's WPF platform sets several platform
		/// feature flags.
		/// </summary>
		public override PlatformFeatures SupportedFeatures => PlatformFeatures.None;

		public Platform()
		{
			// Fewer handlers are registered here than in the library. A widget with no entry here,
			// such as Bitmap or Drawable, gets no handler from this platform, while the library
			// registers one.
			Add<Application.IHandler>(() => new ApplicationHandler());
			Add<Form.IHandler>(() => new FormHandler());
			Add<Dialog.IHandler>(() => new DialogHandler());
			Add<Clipboard.IHandler>(() => new ClipboardHandler());
			Add<Notification.IHandler>(() => new NotificationHandler());
			Add<TrayIndicator.IHandler>(() => new TrayIndicatorHandler());
			Add<Label.IHandler>(() => new LabelHandler());
			Add<Button.IHandler>(() => new ButtonHandler());
			Add<ToggleButton.IHandler>(() => new ToggleButtonHandler());
			Add<LinkButton.IHandler>(() => new LinkButtonHandler());
			Add<CheckBox.IHandler>(() => new CheckBoxHandler());
			Add<RadioButton.IHandler>(() => new RadioButtonHandler());
			Add<ComboBox.IHandler>(() => new ComboBoxHandler());
			Add<DropDown.IHandler>(() => new DropDownHandler());
			Add<ListBox.IHandler>(() => new ListBoxHandler());
			Add<GridView.IHandler>(() => new GridViewHandler());
			Add<TreeGridView.IHandler>(() => new TreeGridViewHandler());
			Add<GridColumn.IHandler>(() => new GridColumnHandler());
			Add<CustomCell.IHandler>(() => new CustomCellHandler());
			Add<TabPage.IHandler>(() => new TabPageHandler());
			Add<TabControl.IHandler>(() => new TabControlHandler());
			Add<TextBox.IHandler>(() => new TextBoxHandler());
			Add<SearchBox.IHandler>(() => new SearchBoxHandler());
			Add<TextArea.IHandler>(() => new TextAreaHandler());
			Add<RichTextArea.IHandler>(() => new RichTextAreaHandler());
			Add<PasswordBox.IHandler>(() => new PasswordBoxHandler());
			Add<Panel.IHandler>(() => new PanelHandler());
			Add<GroupBox.IHandler>(() => new GroupBoxHandler());
			Add<Scrollable.IHandler>(() => new ScrollableHandler());
			Add<Splitter.IHandler>(() => new SplitterHandler());
			Add<Slider.IHandler>(() => new SliderHandler());
			Add<ProgressBar.IHandler>(() => new ProgressBarHandler());
			Add<Calendar.IHandler>(() => new CalendarHandler());
			Add<ImageView.IHandler>(() => new ImageViewHandler());
			Add<ColorPicker.IHandler>(() => new ColorPickerHandler());
			Add<WebView.IHandler>(() => new WpfWebViewHandler());
			Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
			Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
			Add<Eto.Forms.ToolBar.IHandler>(() => new ToolBarHandler());
			Add<SeparatorToolItem.IHandler>(() => new SeparatorToolItemHandler());
			Add<FontFamily.IHandler>(() => new FontFamilyHandler());
			Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
		}
	}
}
