/*
 * Abstract base for form cells: each cell lazily builds a DynamicLayout on the UI thread, a title
 * label and an optional drop-down arrow whose mouse-up goes to the overridable Clicked. Given a
 * non-null context panel, a constructor stores the context and parent stack and queues InitView on
 * the UI thread; without one the cell is in table mode. Init queues adding the layout to the
 * parent stack and then raises InitFinnished, while BulkInit only sets bulk mode and raises
 * InitFinnished with "bulk". Dispose detaches every handler from ValueChanged and InitFinnished.
 */
using System;
using Eto.Forms;
using Eto.Drawing;
using Prilatix;
using System.Collections.Concurrent;

namespace RenlaVio
{
    public abstract class Cell : Prilatix.FormCell.IView
    {
        /// <summary>
        /// Set only by BulkInit; derived cells read it to tell bulk setup from a normal Init.
        /// </summary>
        protected bool bulkMode = false;
        protected Eto.Forms.Panel context = null;
        protected Eto.Forms.StackLayout parent = null;
        public abstract object Data { get; set; }
        public abstract EventHandler<Prilatix.EventArgs.Object> ValueChanged { get; set; }

        private ImageView _dropDown;
        protected ImageView DropDown
        {
            get
            {
                if (_dropDown == null)
                {
                    _dropDown = new ImageView()
                    {
                        Image = Eto.Drawing.Bitmap.FromResource("RenlaVio.Resources.fa_orange.small.angle-down.png"),
                        Size = new Size(16, 16)
                    };

                    // Base Clicked does nothing, so the arrow reacts only where a derived cell
                    // overrides it.
                    _dropDown.MouseUp += (sender, e) => { Clicked(); };
                }

                return _dropDown;
            }

        }

        private DynamicLayout _dynamicLayout;
        public DynamicLayout Layout
        {
            get
            {
                if (this._dynamicLayout == null)
                {
                    // Invoke is synchronous, so the field is assigned before the getter returns.
                    // Vertical spacing grows with the font, e.g. a font size of 12 gives 5 + 12 =
                    // 17.
                    Application.Instance.Invoke(() =>
                    {
                        this._dynamicLayout = new DynamicLayout()
                        {
                            ID = Guid.NewGuid().ToString(),
                            BackgroundColor = ColorHelper.White,
                            Padding = new Padding(10, 1, 10, 1),
                            Spacing = new Size(5, 5 + Convert.ToInt32(FormHelper.FontSize))
                        };
                    });

                }

                return this._dynamicLayout;
            }
        }

        private Label _title;
        public Label TitleView
        {
            get
            {
                if (this._title == null)
                {
                    this._title = new Label()
                    {
                        Font = FormHelper.CelltitleFont,
                        TextAlignment = TextAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Stretch,
                        TextColor = this.titleColor,
                        Width = 150,
                        Wrap = WrapMode.Word
                    };
                }
                return this._title;

            }
        }

        /// <summary>
        /// Stays false unless one of the constructors taking allowMultipleTokens sets it.
        /// </summary>
        public bool AllowMultipleTokens { get; protected set; }
        public abstract string ViewTitle { set; }
        public abstract void InitView();
        public virtual object DataSet { get; set; }
        /// <summary>
        /// Reading this creates the layout if it does not exist yet.
        /// </summary>
        public bool IsDisposed { get { return this.Layout.IsDisposed; } }
        public virtual bool Enabled
        {
            get
            {
                bool result = false;
                // The local is written on the UI thread, and the blocking Invoke guarantees it is
                // set before it is returned.
                Application.Instance.Invoke(() =>
                {
                    result = this.Layout.Enabled;
                });

                return result;
            }
            set
            {
                Application.Instance.Invoke(() =>
                {
                    this.Layout.Enabled = value;
                });
            }
        }

        /// <summary>
        /// True for cells built without a context panel, such as through the parameterless or
        /// bool-only constructors.
        /// </summary>
        protected bool TableMode => this.context == null;

        public string prependValue { get; set; }

        protected Color valueBackground
        {
            get
            {
                Color color = ColorHelper.ValueBackground;
                // The UI-thread call replaces the initial value, so the transparent brush color is
                // what the getter returns.
                Application.Instance.Invoke(() =>
                {
                    color = Brushes.Transparent.Color;
                });

                return color;
            }
        }

        protected Color headerBackgroud = ColorHelper.HeaderBackgroud;
        protected Color titleColor = ColorHelper.DetailTitleColor;
        protected Color valueColor = ColorHelper.DetailValueColor;
        public EventHandler<Prilatix.EventArgs.Object> InitFinnished { get; set; }
        public System.Action RefreshCellAction { get; set; }

        protected Cell() { }
        protected Cell(Eto.Forms.Panel context, Eto.Forms.StackLayout parent)
        {
            if (context != null)
            {
                this.context = context;
                this.parent = parent;
                // InitView is queued rather than called, so the abstract method does not run
                // synchronously inside the base constructor.
                Eto.Forms.Application.Instance.InvokeAsync(this.InitView);
            }

        }

        /// <summary>
        /// A call with only context and parent binds to the previous overload, which leaves
        /// AllowMultipleTokens false. Only an explicit third argument reaches this one.
        /// </summary>
        protected Cell(Eto.Forms.Panel context, Eto.Forms.StackLayout parent, bool allowMultipleTokens = true)
        {
            this.AllowMultipleTokens = allowMultipleTokens;
            if (context != null)
            {
                this.context = context;
                this.parent = parent;
                Eto.Forms.Application.Instance.InvokeAsync(this.InitView);
            }
        }
        protected Cell(bool allowMultipleTokens = true)
        {
            this.AllowMultipleTokens = allowMultipleTokens;
        }

        ~Cell() { }


        public void BulkInit()
        {
            this.bulkMode = true;
            this.InitFinnished?.Invoke(this, new Prilatix.EventArgs.Object("bulk"));
        }

        public virtual void Dispose()
        {
            if (this.ValueChanged != null)
            {
                // GetInvocationList returns a separate array, so removing each delegate while
                // looping is allowed and leaves the property null at the end.
                foreach (var d in this.ValueChanged.GetInvocationList())
                    this.ValueChanged -= d as EventHandler<Prilatix.EventArgs.Object>;
            }

            if (this.InitFinnished != null)
            {
                foreach (var d in this.InitFinnished.GetInvocationList())
                    this.InitFinnished -= d as EventHandler<Prilatix.EventArgs.Object>;
            }

        }

        public virtual void LoadData() { }



        protected virtual void Clicked() { }

        /// <summary>
        /// True paints the layout indian red; false restores white, the layout's initial
        /// background.
        /// </summary>
        public void HiglightRequired(bool state)
        {
            if (state)
            {
                this.Layout.BackgroundColor = Brushes.IndianRed.Color;
            }
            else
            {
                this.Layout.BackgroundColor = ColorHelper.White;
            }
        }

        /// <summary>
        /// An index of -1 appends the layout, and any other value inserts it at that position. For
        /// example, Init(0) puts the cell at the top of the parent stack.
        /// </summary>
        public void Init(int index = -1)
        {
            Application.Instance.InvokeAsync(() =>
            {
                // A disposed layout is never added back.
                if (this.Layout.IsDisposed)
                {
                    return;
                }

                // The lookup by the layout's unique ID keeps repeated Init calls from adding the
                // same layout twice.
                if (parent.FindChild<DynamicLayout>(Layout.ID) == null)
                {
                    if (index != -1)
                    {
                        this.parent.Items.Insert(index, this.Layout);
                    }
                    else
                    {
                        this.parent.Items.Add(this.Layout);
                    }

                }
            });
            // Raised on the calling thread right after queuing, so handlers may run before the
            // layout is actually in the parent stack.
            this.InitFinnished?.Invoke(this, new Prilatix.EventArgs.Object(""));

        }
    }
}
