/*
 * Holds the settings page for a given form: a vertical stack filled by SettingsManager, plus a
 * progress dialog and a call that closes the settings form and the tray windows. The form must be
 * passed in because the title, the closing and the UI-thread work all act on it.
 */
using System;
using Prilatix;
using Eto.Forms;

namespace RenlaVio
{
    public class SettingsPanel : Panel
    {
        private StackLayout _layout;
        private Form form;
        private DialogProgressBar progressBar;
        private SettingsManager settingsManager;
        private StackLayout Layout
        {
            get
            {
                if (_layout == null)
                {
                    _layout = new StackLayout
                    {
                        Orientation = Orientation.Vertical,
                        HorizontalContentAlignment = HorizontalAlignment.Stretch,
                        VerticalContentAlignment = VerticalAlignment.Stretch,
                        Padding = new Eto.Drawing.Padding(0, 0, 0, 30),
                        Spacing = 5
                    };
                }
                return _layout;
            }
        }

        public SettingsPanel(Form form)
        {
            this.form = form;
            // Content is set to the stack before SettingsManager receives that same stack, so
            // controls it adds appear on the page.
            Content = Layout;
            settingsManager = new SettingsManager(this, Layout);
            InitTitle();
        }

        public void FullSync()
        {
            // On the UI thread it only closes the settings form, calls SetMenu(false) on the tray
            // and closes the tray's message and log browsers. The null-conditional calls skip
            // these when there is no tray.
            Application.Instance.Invoke(() =>
            {
                form.Close();
                PrilatixApplication.PrilatixInstance.Tray?.SetMenu(false);
                PrilatixApplication.PrilatixInstance.Tray?.MessagesBrowser?.Close();
                PrilatixApplication.PrilatixInstance.Tray?.LogBrowser?.Close();
            });
        }

        public void HideProgressBar()
        {
            // Only a visible dialog is closed; the reference is then cleared so a second call does
            // nothing.
            if (progressBar != null && progressBar.Visible)
            {
                progressBar.Close();
                progressBar = null;
            }
        }

        public void InitTitle()
        {
            form.Title = Language.Translate("settings");
        }

        public void RefreshContent()
        {

            try
            {
                settingsManager.Init();
            }
            catch (Exception e)
            {
                // Errors from SettingsManager.Init are logged under "settings" and not rethrown.
                PrilatixLogger.Log("settings", e);
            }

        }

        public void ShowProgressBar(string test = "")
        {
            if (string.IsNullOrEmpty(test))
            {
                test = Language.Translate("prilatix_loading_lbl");
            }
            progressBar = new DialogProgressBar(test);
            // ShowModalAsync is not awaited, so this returns at once and the dialog stays open
            // until HideProgressBar closes it.
            progressBar.ShowModalAsync();
        }
    }
}
