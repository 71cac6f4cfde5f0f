/*
 * Exports a listing to an Excel file: the user ticks the columns to export, picks a file, and the
 * click handler writes a header row of the chosen titles followed by every row that loadRows
 * returns. Rows are fetched in chunks of ChunkSize, and the progress label is updated before each
 * fetch. The header row is styled only after the data is written, then the workbook is saved and
 * the dialog closes. Any exception leaves the dialog open, shows its message in the progress label
 * and enables the button again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Prilatix;
using RenlaVio.Controls;
using RenlaVio.v2.Controls;

namespace RenlaVio.v2.Dialogs
{
    /// <summary>
    /// Exports the rows of a listing to an Excel file: the checked columns (all enabled ones at
    /// first, sync columns never) over all totalRecords rows, which loadRows fetches in chunks
    /// (offset, count).
    /// </summary>
    public class ExportDialog : TransparentDialog
    {
        /// <summary>
        /// Number of rows requested per loadRows call; for 1200 records the offsets are 0, 500 and
        /// 1000, so there are three calls.
        /// </summary>
        private const int ChunkSize = 500;

        /// <summary>
        /// One box per non-sync column, in ColumnsConfig order; each box's Tag holds its column,
        /// and the click handler reads the columns back from it.
        /// </summary>
        private readonly List<CheckBox> checkBoxes = new List<CheckBox>();
        /// <summary>
        /// Called as (offset, count); a null or empty result ends the export early.
        /// </summary>
        private readonly Func<int, int, Task<IList>> loadRows;
        private readonly int totalRecords;
        private RoundedImageButton exportButton;
        private Label progressLbl;

        public ExportDialog(ColumnsConfig columnsConfig, int totalRecords, Func<int, int, Task<IList>> loadRows)
        {
            this.totalRecords = totalRecords;
            this.loadRows = loadRows;
            CloseOnDeactivated = true;
            InitLayout(columnsConfig);
        }

        private void InitLayout(ColumnsConfig columnsConfig)
        {
            var columnsLayout = new StackLayout { Spacing = 5 };
            // Sync columns never get a box, so they can never be exported.
            foreach (var col in columnsConfig.Columns.Where(arg => !(arg is SyncColumn)))
            {
                var checkBox = new CheckBox
                {
                    Checked = col.Enabled,
                    Tag = col,
                    Text = col.Title,
                    Font = FormHelper.PoppinsRegular,
                    TextColor = PrilatixColors.DefaultForeground
                };
                checkBoxes.Add(checkBox);
                columnsLayout.Items.Add(checkBox);
            }

            // Shows the total at first; during export it shows progress, and on failure the error
            // message.
            progressLbl = new Label
            {
                Font = FormHelper.PoppinsRegular8,
                TextColor = PrilatixColors.Text2,
                Text = Language.Translate("prilatix_default_total") + ": " + totalRecords
            };
            exportButton = new RoundedImageButton(4, false)
            {
                BackgroundColor = PrilatixColors.AccentColor,
                TextColor = Colors.White,
                Text = Language.Translate("prilatix_export_xls"),
                Height = 30,
                Cursor = Cursors.Pointer
            };
            exportButton.Clicked += ExportButton_Clicked;

            // The column list gets a fixed 300 px height so that a long list scrolls inside the
            // 420 px dialog.
            SetDialogContent(Language.Translate("prilatix_export_xls"), new Scrollable { Border = BorderType.None, Content = columnsLayout, Height = 300 }, progressLbl, exportButton);
            ClientSize = new Size(300, 420);
        }

        private async void ExportButton_Clicked(object sender, EventArgs e)
        {
            // Column order in the sheet follows checkbox order, not the order in which boxes were
            // ticked.
            var columns = checkBoxes.Where(arg => arg.Checked == true).Select(arg => (PrilatixColumn)arg.Tag).ToList();
            // With nothing ticked the click does nothing, and no file dialog opens.
            if (columns.Count == 0)
            {
                return;
            }

            var dialog = new SaveFileDialog
            {
                FileName = "export_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + ".xlsx",
                Filters = { new FileFilter("Excel", ".xlsx") }
            };
            if (dialog.ShowDialog(this) != DialogResult.Ok)
            {
                return;
            }

            // Disabled so that a second click cannot start another export during the awaits; only
            // the failure path enables it again, because success closes the dialog.
            exportButton.Enabled = false;
            try
            {
                using (var package = new ExcelPackage())
                {
                    var ws = package.Workbook.Worksheets.Add("Export");
                    for (var c = 0; c < columns.Count; c++)
                    {
                        // EPPlus cells are 1-based, so column c goes to sheet column c + 1, and
                        // row 1 holds the titles.
                        ws.Cells[1, c + 1].Value = columns[c].Title;
                    }

                    var row = 2;
                    for (var offset = 0; offset < totalRecords; offset += ChunkSize)
                    {
                        // Shows the end of the chunk about to be fetched, capped at the total:
                        // with offset 1000 and 1200 records it reads "1200 / 1200".
                        progressLbl.Text = Math.Min(offset + ChunkSize, totalRecords) + " / " + totalRecords;
                        var items = await loadRows(offset, ChunkSize);
                        // A short but non-empty chunk does not stop the loop; only null or empty
                        // does, and the sheet then holds fewer rows than totalRecords.
                        if (items == null || items.Count == 0)
                        {
                            break;
                        }
                        foreach (var obj in items)
                        {
                            for (var c = 0; c < columns.Count; c++)
                            {
                                // A column without GetData leaves its cell empty.
                                ws.Cells[row, c + 1].Value = columns[c].GetData?.Invoke(obj);
                            }
                            row++;
                        }
                    }

                    ws.Row(1).Style.Font.Bold = true;
                    ws.Row(1).Style.Font.Color.SetColor(System.Drawing.Color.White);
                    ws.Row(1).Style.Fill.PatternType = ExcelFillStyle.Solid;
                    ws.Row(1).Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(0xFF7E26));
                    ws.DefaultColWidth = 30;

                    package.SaveAs(new FileInfo(dialog.FileName));
                }
                // Reached only after SaveAs succeeds.
                Close();
            }
            catch (Exception ex)
            {
                progressLbl.Text = ex.Message;
                exportButton.Enabled = true;
            }
        }
    }
}
