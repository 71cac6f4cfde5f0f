/*
 * Registers named Eto styles that configure the MahApps Metro window behind each Eto form. They
 * cover title bar colors and buttons, icons, borders, taskbar progress, hiding or closing when the
 * window loses activation, and slide or fade animations. Each Style.Add call stores a delegate
 * under a style name. Eto runs that delegate with the form's handler when a form whose handler has
 * the matching type carries the name, so nothing here takes effect until Init has run. The
 * animation styles read their duration from the widget's Tag, and when one form carries several
 * names, styles that set the same property overwrite each other.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenlaVio.v2.Views;
using Eto;
using Eto.Wpf.Forms;
using Eto.Drawing;
using Eto.Wpf;
using MahApps.Metro.Controls;
using Eto.Wpf.Forms.ToolBar;
using Eto.Wpf.Forms.Controls;
using Style = Eto.Style;
using Colors = Eto.Drawing.Colors;


namespace RenlaVio.Win
{
	/// <summary>
	/// Holds no state; its only member registers the styles.
	/// </summary>
	public static class MetroFormHandlerStyle
	{

		/// <summary>
		/// Should run during startup, before any form that uses these style names is created.
		/// </summary>
		public static void Init()
		{
			// The two discussion title bars share white title text and a hidden icon, and differ
			// only in the title brush color.
			Style.Add<MetroFormHandler>("discussionInternalTitleBar", h =>
			{
				h.Control.WindowTitleBrush = PrilatixColors.DiscussionBlue.ToWpfBrush();
				h.Control.TitleForeground = System.Windows.Media.Brushes.White;
				h.Control.ShowIconOnTitleBar = false;
			});

			Style.Add<MetroFormHandler>("discussionCustomerTitleBar", h =>
			{
				h.Control.WindowTitleBrush = PrilatixColors.DiscussionGreen.ToWpfBrush();
				h.Control.TitleForeground = System.Windows.Media.Brushes.White;
				h.Control.ShowIconOnTitleBar = false;
			});

			// Changes only the title brush and leaves every other window setting as the handler
			// already has it.
			Style.Add<MetroFormHandler>("blueTitleBar", h =>
			{
				h.Control.WindowTitleBrush = PrilatixColors.RequestInternal.ToWpfBrush();
			});

			// A transparent title brush shows the window behind the bar instead of a colored band.
			Style.Add<MetroFormHandler>("defaultTitleBar", h =>
			{
				h.Control.WindowTitleBrush = System.Windows.Media.Brushes.Transparent;
			});

			// The title text is transparent, so the bar shows no caption. Minimize and close stay
			// visible, maximize/restore is hidden, and the inactive title uses the accent color.
			Style.Add<MetroFormHandler>("MessagesForm", h =>
			{
				h.Control.OverrideDefaultWindowCommandsBrush = PrilatixColors.WindowActions.ToWpfBrush();
				h.Control.WindowTitleBrush = System.Windows.Media.Brushes.Transparent;
				h.Control.NonActiveWindowTitleBrush = PrilatixColors.AccentColor.ToWpfBrush();
				h.Control.TitleForeground = System.Windows.Media.Brushes.Transparent;
				h.Control.Foreground = PrilatixColors.DefaultForeground.ToWpfBrush();
				h.Control.ShowTitleBar = true;
				h.Control.ShowMinButton = true;
				h.Control.ShowCloseButton = true;
				h.Control.ShowMaxRestoreButton = false;
			});

			// The handler's Eto icon is converted to a WPF image for the title bar. The title text
			// is cased as written, the glow is black and the border has zero thickness.
			Style.Add<MetroFormHandler>("prilatix", h =>
			{
				h.Control.ShowIconOnTitleBar = true;
				h.Control.Icon = h.Icon.ToWpf();
				h.Control.OverrideDefaultWindowCommandsBrush = PrilatixColors.WindowActions.ToWpfBrush();
				h.Control.WindowTitleBrush = PrilatixColors.WindowTitleBar.ToWpfBrush();
				h.Control.NonActiveWindowTitleBrush = PrilatixColors.AccentColor.ToWpfBrush();
				h.Control.TitleForeground = PrilatixColors.Text1.ToWpfBrush();
				h.Control.TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal;
				h.Control.Foreground = PrilatixColors.DefaultForeground.ToWpfBrush();
				h.Control.GlowBrush = Colors.Black.ToWpfBrush();
				h.Control.BorderThickness = new Thickness(0);
			});

			// Sets the same properties as "prilatix" but gives each brush a different fixed named
			// color.
			Style.Add<MetroFormHandler>("prilatix2", h =>
			{
				h.Control.ShowIconOnTitleBar = true;
				h.Control.Icon = h.Icon.ToWpf();
				h.Control.OverrideDefaultWindowCommandsBrush = Colors.Red.ToWpfBrush();
				h.Control.WindowTitleBrush = Colors.Green.ToWpfBrush();
				h.Control.NonActiveWindowTitleBrush = Colors.Blue.ToWpfBrush();
				h.Control.TitleForeground = Colors.Pink.ToWpfBrush();
				h.Control.TitleCharacterCasing = System.Windows.Controls.CharacterCasing.Normal;
				h.Control.Foreground = Colors.Purple.ToWpfBrush();
				h.Control.GlowBrush = Colors.Black.ToWpfBrush();
				h.Control.BorderThickness = new Thickness(0);
			});

			// Reapplies the handler's current icon to the WPF window; this is the style's only
			// effect.
			Style.Add<MetroFormHandler>("refreshIcon", h =>
			{
				h.Control.Icon = h.Icon.ToWpf();
			});

			// Hides all three window buttons and shrinks the title bar to 10 units, leaving a thin
			// strip above the content.
			Style.Add<MetroFormHandler>("DetailTabForm", h =>
			{
				h.Control.Icon = h.Icon.ToWpf();
				h.Control.ShowMaxRestoreButton = false;
				h.Control.ShowCloseButton = false;
				h.Control.ShowMinButton = false;
				h.Control.AllowsTransparency = true;
				h.Control.TitleBarHeight = 10;
			});

		Style.Add<MetroFormHandler>("login", h =>
		{
			// Disables the maximize/restore button without hiding it.
			h.Control.IsMaxRestoreButtonEnabled = false;
		});

			Style.Add<MetroFormHandler>("PrilatixForm2", h =>
			{

				// Only PrilatixForm2 widgets are handled. For these, the toolbar is moved into the
				// form's own panel, and both handlers must be the expected types.
				var me = h.Widget as PrilatixForm2;
				if (me != null)
				{
					var tbPanel = me.ToolbarPanel.Handler as PanelHandler;
					var tb = me.ToolBar.Handler as ToolBarHandler;
					// The toolbar then appears wherever ToolbarPanel sits in the form's layout.
					tbPanel.Control.Child = tb.Control;
				}
			});

			// This entry targets FormHandler and only sets the border brush; a second "unified"
			// entry below targets MetroFormHandler.
			Style.Add<FormHandler>("unified", h =>
			{
				h.Control.BorderBrush = ColorHelper.CdeskOrange.ToWpfBrush();
			});

			// Dark theme: the title bar, background and inactive title all use RGB 58,58,58. The
			// border takes the widget's own background color so it blends in, and the icon is
			// hidden.
			Style.Add<MetroFormHandler>("unified2", h =>
			{
				h.Control.WindowTitleBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58));
				h.Control.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58));
				h.Control.NonActiveWindowTitleBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58));
				h.Control.BorderBrush = h.Widget.BackgroundColor.ToWpfBrush();
				h.Control.ShowIconOnTitleBar = false;
				// Forms that are not resizable also get NoResize on the WPF window, which removes
				// edge dragging. Resizable forms keep their existing ResizeMode.
				if (h.Resizable != true)
				{
					h.Control.ResizeMode = ResizeMode.NoResize;
				}
			});

			// Works like "unified2", but the active title bar is orange and no border brush is
			// set.
			Style.Add<MetroFormHandler>("unified", h =>
			{
				h.Control.WindowTitleBrush = ColorHelper.CdeskOrange.ToWpfBrush();
				h.Control.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58,58,58));
				h.Control.NonActiveWindowTitleBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(58, 58, 58));
				h.Control.ShowIconOnTitleBar = false;
				if(h.Resizable != true)
				{
					h.Control.ResizeMode = ResizeMode.NoResize;
				}
			});
			// Slides the window down from above the screen into its current Top position.
			Style.Add<MetroFormHandler>("animateDialogOpenFromTop", h =>
			{
				try {

					// The duration is in seconds. It stays 0.5 when Tag is null, zero or cannot be
					// converted.
					double Transitiontime = 0.5;
					try
					{
						// A Tag of 1 or "1.2" gives that many seconds. Null converts to 0 and
						// falls back to 0.5, and a non-numeric string throws into the empty catch,
						// which keeps 0.5.
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d) {

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					// For a working area 1040 units high, the animation starts at Top = -1040,
					// above the visible area, and ends at the current Top. AccelerationRatio 0.1
					// spends the first tenth of the time speeding up. With Stop, Top then returns
					// to its base value, which equals the target here.
					var an = new System.Windows.Media.Animation.DoubleAnimation
					{
						From = (h.Widget.Screen.WorkingArea.Height * -1),
                        To = h.Control.Top,
                        AccelerationRatio = 0.1,
                        Duration = System.TimeSpan.FromSeconds(Transitiontime),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
                    };
                    // If reading the screen or starting the animation throws, the outer catch
                    // swallows it and the window appears without animation.
                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, an);
                }
				catch
				{
                }
			});

			// Reverse of the top slide. Because FillBehavior is Stop, Top snaps back to its
			// original value when the animation ends, so the window reappears there unless it has
			// been closed or hidden by then.
			Style.Add<MetroFormHandler>("animateDialogCloseToTop", h =>
			{
				try
				{

					double Transitiontime = 0.5;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					var an = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Control.Top,
						To = (h.Widget.Screen.WorkingArea.Height * -1),
						AccelerationRatio = 0.1,
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};
					h.Control.BeginAnimation(System.Windows.Window.TopProperty, an);
				}
				catch
				{
				}
			});

			// Same as opening from the top, but the start is one working-area height down, just
			// past the bottom edge; "* 1" mirrors the "* -1" of the top variant.
			Style.Add<MetroFormHandler>("animateDialogOpenFromBottom", h =>
			{
				try
				{

					double Transitiontime = 0.5;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					var an = new System.Windows.Media.Animation.DoubleAnimation
					{


						From = (h.Widget.Screen.WorkingArea.Height * 1),
                        To = h.Control.Top,
                        AccelerationRatio = 0.1,
                        Duration = System.TimeSpan.FromSeconds(Transitiontime),
                        FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
                    };
                    h.Control.BeginAnimation(System.Windows.Window.TopProperty, an);
                }
				catch
				{
                }
			});

			// Slides Top down to the working area's height. As with the other close animations,
			// Top reverts once the duration ends.
			Style.Add<MetroFormHandler>("animateDialogCloseToBottom", h =>
			{
				try
				{

					double Transitiontime = 0.5;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					var an = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Control.Top,
						To = (h.Widget.Screen.WorkingArea.Height * 1),
						AccelerationRatio = 0.1,
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};
					h.Control.BeginAnimation(System.Windows.Window.TopProperty, an);
				}
				catch
				{
				}
			});

			// Moves Left to the working area's width, pushing the window past the right edge.
			Style.Add<MetroFormHandler>("animateDialogCloseToRight", h =>
			{
				try
				{

					// The 0.4 s default is kept only when Tag cannot be converted; a null or zero
					// Tag gives 0.5 s.
					double Transitiontime = 0.4;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					var an = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Control.Left,
						To = h.Widget.Screen.WorkingArea.Width,
						AccelerationRatio = 0.1,
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};
					h.Control.BeginAnimation(System.Windows.Window.LeftProperty, an);
				}
				catch
				{
				}
			});

			// Starts at the working area's right edge and slides in to the current Left.
			Style.Add<MetroFormHandler>("animateDialogOpenFromRight", h =>
			{
				try
				{

					double Transitiontime = 0.5;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.5d;
						}
					}
					catch
					{

					}

					var an = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Widget.Screen.WorkingArea.Width,
						To = h.Control.Left,
						AccelerationRatio = 0.1,
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};
					h.Control.BeginAnimation(System.Windows.Window.LeftProperty, an);
				}
				catch
				{
				}
			});
			// Splash exit: the window moves toward a point 200 units in from the right and 100 up
			// from the bottom while it fades out, with all three changes using the same duration
			// (0.7 s by default).
			Style.Add<MetroFormHandler>("animateDialogCloseSplash", h =>
			{
				try
				{

					double Transitiontime = 0.7;
					try
					{
						Transitiontime = Convert.ToDouble(h.Widget.Tag);
						if (Transitiontime == 0.0d)
						{

							Transitiontime = 0.7d;
						}
					}
					catch
					{

					}

					var animateWidth = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Control.Left,
						To = (h.Widget.Screen.WorkingArea.Width - 200),
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};

					var animateHeight = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = h.Control.Top,
						To = (h.Widget.Screen.WorkingArea.Height - 100),
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
						FillBehavior = System.Windows.Media.Animation.FillBehavior.Stop
					};

					// No FillBehavior is set here, so WPF's default HoldEnd keeps Opacity at 0
					// after the fade, while Left and Top revert to their base values.
					var opacity = new System.Windows.Media.Animation.DoubleAnimation
					{

						From = 1,
						To = 0,
						Duration = System.TimeSpan.FromSeconds(Transitiontime),
					};

					// The three animations start together with equal durations, so they run in
					// parallel and end at the same moment.
					h.Control.BeginAnimation(System.Windows.Window.LeftProperty, animateWidth);
					h.Control.BeginAnimation(System.Windows.Window.TopProperty, animateHeight);
					h.Control.BeginAnimation(System.Windows.Window.OpacityProperty, opacity);
				}
				catch
				{
				}
			});


			// Creates a new TaskbarItemInfo, replacing any existing one. The indeterminate state
			// shows a continuously moving bar on the taskbar button with no percentage.
			Style.Add<MetroFormHandler>("progress", h =>
			{
				h.Control.TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
				h.Control.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
			});


			Style.Add<MetroFormHandler>("noMax", h =>
			{
				h.Control.ShowMaxRestoreButton = false;
			});


			// With IsHitTestVisible false the whole window ignores mouse input, dragging by the
			// title bar included; "movableTrue" sets it back.
			Style.Add<MetroFormHandler>("movableFalse", h =>
			{
				h.Control.IsHitTestVisible = false;
			});

			Style.Add<MetroFormHandler>("movableTrue", h =>
			{
				h.Control.IsHitTestVisible = true;
			});


			// A popup with no title bar, buttons or taskbar entry, bordered in the accent color on
			// every side except the right.
			Style.Add<MetroFormHandler>("PreviewPanel", h =>
			{
				h.Control.WindowStyle = System.Windows.WindowStyle.None;
				h.Control.ShowTitleBar = false;
				h.Control.ShowMinButton = false;
				h.Control.ShowCloseButton = false;
				h.Control.ShowMaxRestoreButton = false;
				h.Control.ShowInTaskbar = false;
				h.Control.BorderThickness = new System.Windows.Thickness(1, 1, 0, 1);
				h.Control.BorderBrush = PrilatixColors.AccentColor.ToWpfBrush();

				// When another window takes focus, this window is hidden instead of closed, so it
				// can be shown again later; windows that are already hidden are skipped.
				h.Control.Deactivated += (sender, e) => {

					var obj = sender as System.Windows.Window;
					if (obj != null)
					{
						if (obj.IsVisible == true)
						{
							obj.Visibility = System.Windows.Visibility.Hidden;
						}
					}
				};
			});

			// The title bar is reduced to 1 unit; buttons, icon, taskbar entry and resizing are
			// removed, and dialogs are kept out of the title bar area.
			Style.Add<MetroFormHandler>("hideTitleBar", h =>
			{
				h.Control.TitleBarHeight = 1;
				h.Control.WindowStyle = System.Windows.WindowStyle.ToolWindow;				
				h.Control.ShowTitleBar = false;
				h.Control.ShowMinButton = false;
				h.Control.ShowCloseButton = false;
				h.Control.ShowMaxRestoreButton = false;
				h.Control.ShowInTaskbar = false;
				h.Control.ResizeMode = System.Windows.ResizeMode.NoResize;
				h.Control.ShowIconOnTitleBar = false;
				h.Control.ShowDialogsOverTitleBar = false;
			});

			// Turns off the window style and resizing on both the WPF window and the Eto handler
			// so the two agree, and closes the form when it loses activation, for example when the
			// user clicks another window.
			Style.Add<MetroFormHandler>("closeOnOutside", h =>
			{
				h.Control.UseNoneWindowStyle = true;
				h.WindowStyle = Eto.Forms.WindowStyle.None;
				h.Control.TitleBarHeight = 0;
				h.Control.WindowStyle = System.Windows.WindowStyle.ToolWindow;
				h.Control.ShowTitleBar = false;
				h.Control.ShowMinButton = false;
				h.Control.ShowCloseButton = false;
				h.Control.ShowMaxRestoreButton = false;
				h.Control.ShowInTaskbar = false;
				h.Control.ResizeMode = System.Windows.ResizeMode.NoResize;
				h.Resizable = false;
				h.Control.ShowIconOnTitleBar = false;
				h.Control.ShowDialogsOverTitleBar = false;
				// Deactivation closes the form through the Eto handler only while the window is
				// visible; a hidden window is left alone.
				h.Control.Deactivated += (sender, e) => {


					if (h.Control.IsVisible == true)
					{
						h.Close();

					}

				};
				// Border on the left, right and bottom, none on top.
				h.Control.BorderBrush = ColorHelper.WelvaVik_BorderColor.ToWpfBrush();
				h.Control.BorderThickness = new System.Windows.Thickness(2, 0, 2, 3);
			});

		}
	}
}
