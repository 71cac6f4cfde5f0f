// Stands in for Eto.Platform.Wpf (Eto.Wpf.Forms.ApplicationHandler): runs the Eto application on
// a WPF Application and its dispatcher.
using System;
using System.Diagnostics;
using Eto.Forms;
using sw = System.Windows;
using swt = System.Windows.Threading;

namespace Eto.Wpf.Forms
{
	public class ApplicationHandler : WidgetHandler<sw.Application, Application, Application.ICallback>, Application.IHandler
	{
		bool attached;
		string badgeLabel;

		protected override sw.Application CreateControl() => sw.Application.Current ?? new sw.Application();

		protected override void Initialize()
		{
			base.Initialize();
			Control.Startup += (sender, e) => Callback.OnInitialized(Widget, EventArgs.Empty);
			Control.Activated += (sender, e) => Callback.OnIsActiveChanged(Widget, EventArgs.Empty);
			Control.Deactivated += (sender, e) => Callback.OnIsActiveChanged(Widget, EventArgs.Empty);
		}

		public virtual void Attach(object context)
		{
			attached = true;
			Control = context as sw.Application ?? sw.Application.Current;
		}

		public virtual void Run()
		{
			if (attached)
			{
				Callback.OnInitialized(Widget, EventArgs.Empty);
				return;
			}
			if (Widget.MainForm?.ControlObject is sw.Window main)
				Control.Run(main);
			else
			{
				Control.ShutdownMode = sw.ShutdownMode.OnExplicitShutdown;
				Control.Run();
			}
		}

		public virtual void Quit()
		{
			var args = new System.ComponentModel.CancelEventArgs();
			Callback.OnTerminating(Widget, args);
			if (!args.Cancel)
				Control.Dispatcher.Invoke(() => Control.Shutdown());
		}

		public virtual void Open(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

		public virtual void Invoke(Action action)
		{
			if (Control.Dispatcher.CheckAccess())
				action();
			else
				Control.Dispatcher.Invoke(action);
		}

		public virtual void AsyncInvoke(Action action) => Control.Dispatcher.BeginInvoke(action);

		public virtual void OnMainFormChanged()
		{
			if (Widget.MainForm?.ControlObject is sw.Window main)
				Control.MainWindow = main;
		}

		public virtual void Restart()
		{
			Process.Start(new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = true });
			Control.Shutdown();
		}

		public virtual void RunIteration()
		{
			var frame = new swt.DispatcherFrame();
			Control.Dispatcher.BeginInvoke(swt.DispatcherPriority.Background, new Action(() => frame.Continue = false));
			swt.Dispatcher.PushFrame(frame);
		}

		public virtual bool QuitIsSupported => true;

		public virtual Keys CommonModifier => Keys.Control;

		public virtual Keys AlternateModifier => Keys.Alt;

		/// <summary>
		/// Here the label is only stored and never shown, while Eto's WPF handler draws it as an
		/// overlay on the main window's taskbar icon.
		/// </summary>
		public virtual string BadgeLabel
		{
			get => badgeLabel;
			set => badgeLabel = value;
		}

		public virtual bool IsActive => System.Linq.Enumerable.Any(System.Linq.Enumerable.Cast<sw.Window>(Control.Windows), w => w.IsActive);

		public virtual Theme Theme { get; set; }
	}
}
