/*
 * Lets the user tick which columns of a ColumnsConfig to export and writes Items to an .xlsx file
 * with ExcelPackage. The constructor builds one checkbox per column, skipping SyncColumn, and
 * stores the column in the checkbox Tag. The export button reads those checkboxes back in layout
 * order, both for the header row and for every data row, so the header and the cells stay aligned.
 * The dialog closes only after a file is saved; cancelling the file chooser leaves it open.
 */
using System;
using System.Collections;
using System.IO;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace RenlaVio
{

	public class ExportDialog : Dialog
	{
		/// <summary>
		/// Each object is passed to the ticked columns' GetData, one worksheet row per object,
		/// starting at row 2.
		/// </summary>
		public IList Items { get; set; }

		private MenuManager.Section section;

		private Button _cancelButton;

		private Button CancelButton
		{
			get
			{
				if (_cancelButton == null) {
					_cancelButton = new Eto.Forms.Button((s, e) => Close()) {
						Text = Language.Translate("prilatix_default_cancel_lbl"),
						BackgroundColor = ColorHelper.White,
						TextColor = ColorHelper.CdeskDark,
						Style = "rounded",
						Font = FormHelper.SansProRegular,
						MinimumSize = new Size(100, 30),
					};
				}
				return _cancelButton;
			}
		}

		private Button _exportButton;

		private Button ExportButton
		{
			get
			{
				if (_exportButton == null) {
					_exportButton = new Eto.Forms.Button((s, e) => {
						var dialog = new Eto.Forms.SaveFileDialog();
						// The name is section plus date and time parts without zero padding.
						// Example: orders_2024_3_5_9_7_2.xlsx.
						dialog.FileName = this.section.ToString().ToLower() + "_" + DateTime.Now.Year 
							+ "_" + DateTime.Now.Month
							+ "_" + DateTime.Now.Day
							+ "_" + DateTime.Now.Hour
							+ "_" + DateTime.Now.Minute
							+ "_" + DateTime.Now.Second
							+ ".xlsx";
						// Only Ok or Yes writes a file; any other result does nothing, and the
						// export dialog stays open.
						DialogResult result = dialog.ShowDialog(this);
						if (result == Eto.Forms.DialogResult.Ok || result == Eto.Forms.DialogResult.Yes) {
							using (ExcelPackage ex = new ExcelPackage()) {
								ExcelWorksheet ws = ex.Workbook.Worksheets.Add("Export");
								int xx = 1;
								int yy = 1;
								// Header pass: each ticked checkbox whose Tag is a PrilatixColumn
								// takes the next column, so ticking the first and third of three
								// boxes fills columns 1 and 2. A null Checked state counts as
								// unticked.
								foreach (var control in StackLayout.Items) {
									var checker = control.Control as Eto.Forms.CheckBox;
									if (checker != null) {
										var col = checker.Tag as PrilatixColumn;
										if (col != null) {
											if (checker.Checked != null) {
												if (checker.Checked == true) {
													ws.Cells[1, xx].Value = col.Title;
											
													xx++;
												}
											}
										}
									}
								}
								yy = 2;
								// Data pass repeats the same filter in the same order, so each
								// cell lands under its header; xx restarts at 1 for every row.
								foreach (var obj in Items) {
									xx = 1;
									foreach (var control in StackLayout.Items) {
										var checker = control.Control as Eto.Forms.CheckBox;
										if (checker != null) {
											var col = checker.Tag as PrilatixColumn;
											if (col != null) {
												if (checker.Checked != null) {
													if (checker.Checked == true) {
														ws.Cells[yy, xx].Value = col.GetData(obj);
														xx++;
													}
												}
											}
										}
									}
									yy++;
								}
							
								// Only row 1 is styled, bold white text on a solid fill, and every
								// column gets a default width of 30.
								ws.Row(1).Style.Font.Bold = true;
								ws.Row(1).Style.Font.Color.SetColor(System.Drawing.Color.White);
								ws.Row(1).Style.Fill.PatternType = ExcelFillStyle.Solid;
								ws.Row(1).Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(0xFF7E26));
								ws.DefaultColWidth = 30;

								FileInfo excelFile;
								// The file is written only at Save, to the path chosen in the
								// dialog.
								ex.File = excelFile = new FileInfo(dialog.FileName);
								ex.Save();
							}
							Close();
						}
					}) {
						Text = Language.Translate("prilatix_export_xls"),
						BackgroundColor = ColorHelper.CdeskOrange,
						TextColor = ColorHelper.White,
						Style = "rounded",
						Font = FormHelper.SansProRegular,
						MinimumSize = new Size(100, 30),
					};
				}
				return _exportButton;
			}
		}

		private Eto.Forms.StackLayout _stackLayout;

		private Eto.Forms.StackLayout StackLayout
		{
			get
			{
				if (_stackLayout == null) {
					_stackLayout = new Eto.Forms.StackLayout {
						Orientation = Eto.Forms.Orientation.Vertical,
						Padding = new Padding(40, 30, 20, 20),
						Spacing = 5,
					};
				}
				return _stackLayout;
			}
		}

		public ExportDialog(MenuManager.Section section, string title, ColumnsConfig columnsConfig)
		{
			this.section = section;
			this.Title = Language.Translate("prilatix_export_xls") + " - " + title;
			// Each column's Enabled value decides whether its box starts ticked.
			foreach (var col in columnsConfig.Columns) {
				if (!(col is SyncColumn)) {
					StackLayout.Items.Add(new Eto.Forms.CheckBox {
						Checked = col.Enabled,
						Tag = col,
						Text = col.Title,
						TextColor = ColorHelper.White,
					});
				}
			}

			Style = "unified";
			BackgroundColor = ColorHelper.CdeskDark;

			MinimumSize = new Size(280, 240);
			Content = StackLayout;
			PositiveButtons.Add(ExportButton);
			NegativeButtons.Add(CancelButton);
		}
	}
}
