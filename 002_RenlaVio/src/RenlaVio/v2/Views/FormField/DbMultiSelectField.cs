/*
 * Builds a multi-select form field from a title label and a database-backed dropdown, then binds
 * both to this field's properties such as ViewTitle, DataSet, Data and Visible. When the cache
 * holds controls under Key, the pair is reused: its old bindings are removed and its selection and
 * parameters are reset before rebinding. Otherwise new controls are created. LoadData reloads
 * through the base and then signals a change to Data. The Add extension initializes the field,
 * puts label and dropdown into a DynamicLayout row, widens the dropdown for column spans, and can
 * close the row with empty columns.
 */
using RenlaVio.v2.Controls.Select;
using RenlaVio.v2.IStyle;
using Eto.Forms;
using System;
using System.Linq;

namespace RenlaVio.v2.Views.FormField
{
    /// <summary>
    /// 資料庫連線多選框元件
    /// </summary>
    public class DbMultiSelectField : MultiFieldBase
    {
        //宣告-------------------------------
        DbMultiSelectBox selectBox;

        /// <summary>
        /// 多選下拉框
        /// </summary>
        public DbMultiSelectBox SelectBox => selectBox;
        //---------------------------------------
        /// <summary>
        /// 表單控制項
        /// </summary>
        protected override Control FormControl => selectBox;

        /// <summary>
        /// 載入資料顯示
        /// </summary>
        public override void LoadData()
        {
            base.LoadData();
            // Raised after the base load so the SelectedIntKeys binding reads Data again once
            // loading has finished.
            OnPropertyChanged("Data");
        }
        protected override void InitControls()
        {
            Control[] controls;
            // Cached entries are stored as [title label, dropdown]; the indexes below rely on that
            // order.
            if (Cache != null && Cache.TryGetValue(Key, out controls))
            {
                titleLbl = controls[0] as FormLabel;
                selectBox = controls[1] as DbMultiSelectBox;
                // The previous owner's bindings are removed and the selection and parameters
                // cleared first. Otherwise the reused controls would still be tied to that field
                // and show its values.
                titleLbl.Unbind();
                selectBox.UnbindTempBindings();
                selectBox.SelectedIntKeys = null;
                selectBox.DbParams = null;
                Controls = controls;
            }
            else
            {
                titleLbl = CreateTitleLabel(true);

                selectBox = new DbMultiSelectBox
                {
                    TextColor = TextColor,
                    Font = Font,
                    BackgroundColor = BackgroundColor,
                    IsOpenBackgroudnColor = FocusedBackgroundColor,
                    IsClosedBackgroundColor = BackgroundColor,
                    MinimumSize = new Eto.Drawing.Size(150, 35),
                    Width = 250,
                    Visible = Visible

                };
                selectBox.Margin(0, 0, 0, 10);
                Controls = new Control[] { titleLbl, selectBox };
            }

            titleLbl.Bind(c => c.Text, this, m => m.ViewTitle);
            titleLbl.Bind(c => c.Visible, this, m => m.Visible);
            // Dropdown bindings are collected in TempBindings so UnbindTempBindings can drop them
            // when the controls are taken from the cache again. The label is handled by Unbind
            // instead.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Placeholder, this, m => m.ViewTitle));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.DbParams, this, m => m.DataSet));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.SelectedIntKeys, this, m => m.Data));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.StringValue, this, m => m.StringValue));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Visible, this, m => m.Visible, DualBindingMode.OneWay));
            selectBox.TempBindings.Add(selectBox.Bind(c => c.Enabled, this, m => m.Enabled, DualBindingMode.OneWay));
            // OneWayToSource means only the dropdown's focus state flows back into the field,
            // never the other way.
            selectBox.TempBindings.Add(selectBox.Bind(c => c.ValueHasFocus, this, m => m.ValueHasFocus, DualBindingMode.OneWayToSource));
        }
    }

    internal static class DbMultiSelectFieldExtenions
    {
        /// <summary>
        /// 將 <see cref="FormField"/> 控制項加入到<see cref="DynamicLayout"/>
        /// </summary>
        /// <param name="formField">表單欄位元件</param>
        /// <param name="layout">Eto .NET 的 <see cref="DynamicLayout"/> 容器</param>
        /// <param name="newRow">是否另開啟一行</param>
        /// <param name="rowEnd">是否為控制項所在行的最後一項,若為<see langword="true"/>則在next空控制項</param>
        /// <param name="numOfEmptyCols">表單一列預期包含空控制項數 </param>
        public static void Add(this DbMultiSelectField formField, DynamicLayout layout,
            bool newRow = true, bool rowEnd = true, int numOfEmptyCols = 0)
        {
            // Init(-1) runs first so TitleLbl and SelectBox exist before they are checked and
            // placed.
            formField.Init(-1);

            // 如果title label已被應用到其他layoout則無須在加入到指定容器
            if (!formField.TitleLbl.Parents.Contains(layout))
            {
                if (newRow)
                {
                    layout.BeginVertical();
                    layout.BeginHorizontal(true);
                }

                layout.AddCentered(formField.TitleLbl);
                layout.AddCentered(formField.SelectBox, xscale: true);

                // An int Tag above 1 marks a multi-column layout. There the base width is 250 and
                // each extra spanned column adds 400. For example, ColSpan 3 with numOfEmptyCols 2
                // gives 250 + 800 = 1050 and leaves Math.Max(1, 0) = 1 empty column.
                if (layout.Tag is int && (int)layout.Tag > 1)
                {
                    formField.SelectBox.Width = 250;

                    int cols = formField.ColSpan - 1;
                    // A span wider than the empty columns available gets no extra width at all.
                    if (cols > 0 && cols <= numOfEmptyCols)
                    {
                        formField.SelectBox.Width += 400 * cols;
                        numOfEmptyCols = Math.Max(1, numOfEmptyCols - cols);
                    }
                }
                else
                {
                    formField.SelectBox.Width = 150;
                }

                if (rowEnd)// 行的結尾
                {
                    // Only the last field in a row pads it and closes the sections opened by
                    // newRow. A field added with rowEnd false leaves them open for the next field.
                    formField.FillEmptyCols(layout, numOfEmptyCols);

                    layout.EndHorizontal();
                    layout.EndVertical();
                }
            }
        }
    }
}
