using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using System;
using System.Collections.Generic;

namespace RenlaVio.Cells.Grid.Views
{
    public class CellFileView : CellRootView
    {
        private static Image icon = ResourcesManager.GetImage("ico-attachment");
        private ImageView imageView;
        public override bool Enabled
        {
            get => base.Enabled;
            set
            {
                base.Enabled = true;
            }
        }
        private bool hasData;
        public override IListItem Value
        {
            get => _value;
            set
            {
                var updateView = false;
                if (_value?.Key != value?.Key)
                {
                    ResetProperties();
                    updateView = true;
                }

                _value = value;

                var data = (PrilatixColumn.GetData?.Invoke(Value)) as List<Attachment>;
                if ((data != null && data.Count > 0) != hasData)
                    updateView = true;

                if (updateView)
                {
                    Application.Instance.Invoke(() =>
                    {
                        var data = (PrilatixColumn.GetData?.Invoke(Value)) as List<Attachment>;
                        if (data != null && data.Count > 0)
                        {
                            hasData = true;
                            imageView.Cursor = Cursors.Pointer;
                            imageView.Image = icon;
                        }
                        else
                        {
                            hasData = false;
                            imageView.Image = null;
                            imageView.Cursor = Cursors.Default;
                        }

                        SetStyle();
                        Enabled = true;
                    });
                }
            }
        }

        public CellFileView(int customHeight) : base(customHeight)
        {
        }

        protected override void Initialize(int customHeight)
        {
            this.customHeight = customHeight;
            Height = customHeight;

            imageView = new ImageView { Size = new Size(12, 12) };
            Content = imageView;
            Enabled = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            imageView.MouseUp += ImageView_MouseUp;
        }

        protected override void OnUnLoad(EventArgs e)
        {
            imageView.MouseUp -= ImageView_MouseUp;
            base.OnUnLoad(e);
        }

        protected override void SetView()
        {
        }

        private void ImageView_MouseUp(object sender, MouseEventArgs e)
        {
            e.Handled = true;

#if !ANDROID
            var files = PrilatixColumn.GetData?.Invoke(Value);
            if(files is List<Attachment> selectedFiles &&  selectedFiles.Count > 0)
            {
                var contextMenu = new ContextMenu();

                foreach (var file in selectedFiles)
                {
                    var btn = new ButtonMenuItem { Text = file.filename, Image = PrilatixApplication.PrilatixInstance.GetIcon(file.filename) };

                    var openFile = new Command((se2, e2) => CellFile.OpenFile(file)) { MenuText = Language.Translate("prilatix_default_open") };
                    var showFile = new Command((se2, e2) => CellFile.ShowFile(file)) { MenuText = Language.Translate("show_path") };

                    btn.Items.Add(openFile);
                    btn.Items.Add(showFile);

                    contextMenu.Items.Add(btn);
                }

                contextMenu.Show(this, new PointF(0, Height));
            }
#endif
        }
    }
}
