/*
 * Builds a single-select form field from a title label, a database-backed dropdown and an icon,
 * and binds them to this field's properties. When the cache holds controls under Key, the three
 * are reused after their bindings are removed and the dropdown's key and parameters are reset.
 * UseStringKey decides whether Data is bound to the dropdown's string key or its int key. The Add
 * extension places label, optional icon and dropdown in a DynamicLayout row and closes the row
 * when rowEnd is set.
 */
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Forms;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// 資料庫連線下拉框元件
    /// </summary>
    public class DbSelectField : FieldBase
    {

        //宣告-------------------------------
        DbSelectBox selectBox;
        //---------------------------------------

        /// <summary>
        /// 使用字串KEY，預設:false 使用INT KEY
        /// </summary>
        public bool UseStringKey { get; set; }

        /// <summary>
        /// 可擦除，清空
        /// </summary>
        public bool Clearable { get; set; } = true;

        /// <summary>
        /// 資料連接埠下拉選單
        /// </summary>
        public DbSelectBox SelectBox => selectBox;

        /// <summary>
        /// 表單控制項
        /// </summary>
        protected override Control FormControl => selectBox;

        /// <summary>
        /// 建構式
        /// </summary>
        public DbSelectField()
        {
        }

        /// <summary>
        /// 初始化控制項
        /// </summary>
        protected override void InitControls()
        {
            Control[] controls;
            // Cached entries are stored as [label, dropdown, icon]. The icon slot may not hold an
            // ImageView, so icon can be null here.
            if (Cache != null && Cache.TryGetValue(Key, out controls))
            {
                titleLbl = controls[0] as FormLabel;
                selectBox = controls[1] as DbSelectBox;
                icon = controls[2] as ImageView;
                icon?.Unbind();
                titleLbl.Unbind();
                selectBox.UnbindTempBindings();
                // Zero is used as the empty int key. Together with the cleared DbParams, the
                // reused dropdown starts with no selection and no data source from its previous
                // field.
                selectBox.SelectedIntKey = 0;
                selectBox.DbParams = null;
                Controls = controls;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);
                
                // Clearable is copied only when the dropdown is created. A dropdown reused from
                // the cache keeps the value it was created with.
                selectBox = new DbSelectBox
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    IsOpenBackgroudnColor = FocusedBackgroundColor,
                    IsClosedBackgroundColor = BackgroundColor,
                    MinimumSize = new Eto.Drawing.Size(150, 35),
                    Width = 250,
                    Height=35,
                    Visible = Visible,
                    Clearable = Clearable
                };
                selectBox.Margin(0, 0, 0, 10);
                InitIcon();
                Controls = new Control[] { titleLbl, selectBox, icon };
               
            }

            // A failure to bind the label is logged and does not stop the dropdown bindings that
            // follow.
            try
            {
                titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
                titleLbl.Bind(c => c.Visible, this, m => m.Visible);
            }
            catch (Exception ex)
            {
                Prilatix.PrilatixLogger.Log("", ex);
            }
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));

            // The data-source, text and key bindings are added through
            // Application.Instance.Invoke, which runs the delegate on the UI thread.
            Application.Instance.Invoke(() =>
            {
                selectBox.TempBindings.Add(selectBox.Bind(c => c.DbParams, this, m => m.DataSet));
                selectBox.TempBindings.Add(selectBox.Bind(c => c.StringValue, this, m => m.StringValue));
                // Only one key property is bound to Data. Because the choice is made here,
                // changing UseStringKey afterwards takes effect only at the next InitControls.
                if (UseStringKey) 
                    selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedKey, this, m => m.Data));
                else 
                    selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKey, this, m => m.Data));
            });
            
        }
    }

    internal static class DbSelectFieldExtenions
    {
        /// <summary>
        /// 將 <see cref="FormField"/> 控制項加入到<see cref="DynamicLayout"/>
        /// </summary>
        /// <param name="formField">表單欄位元件</param>
        /// <param name="layout">Eto .NET 的 <see cref="DynamicLayout"/> 容器</param>
        /// <param name="newRow">是否另開啟一行</param>
        /// <param name="rowEnd">是否為控制項所在行的最後一項,若為<see langword="true"/>則在next空控制項</param>
        /// <param name="numOfEmptyCols">表單一列預期包含空控制項數 </param>
        public static void Add(this DbSelectField formField, DynamicLayout layout,
            bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            // Init(-1) prepares the controls before the duplicate check. That check looks at the
            // layout's Children rather than the label's Parents.
            formField.Init(-1);

            // 如果已被應用到其他layout則無須在加入到指定容器
            if (!layout.Children.Contains(formField.TitleLbl))
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }
                // The label is narrowed from 150 to 122 when an icon is present, so label plus
                // icon take about the width a lone label would.
                formField.TitleLbl.Width=formField.Icon != null?122:150;

                layout.AddCentered(formField.TitleLbl);
                if (formField.Icon != null)
                {
                    layout.AddCentered(formField.Icon);
                }

                layout.AddCentered(formField.SelectBox, xscale: true);

                // Unlike the multi-select version, ColSpan does not widen the dropdown. It is 250
                // in a multi-column layout (int Tag above 1) and 150 otherwise.
                if (layout.Tag is int && (int)layout.Tag > 1)
                {
                    formField.SelectBox.Width = 250;
                }
                else
                {
                    formField.SelectBox.Width = 150;
                }

                if (rowEnd)// 行的結尾
                {
                    formField.FillEmptyCols(layout, numOfEmptyCols);
                    // Any exception from EndHorizontal is swallowed, so EndVertical still runs and
                    // the vertical section opened for the row is closed.
                    try
                    {
                        layout.EndHorizontal();
                    }
                    catch { }

                    layout.EndVertical();
                }
            }
        }
    }
}
