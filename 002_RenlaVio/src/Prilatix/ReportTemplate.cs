/*
 * Assembles the HTML of a fulfillment report by string concatenation. FillReport starts from the
 * fill_report.html template on disk and appends rows for the fill, its report-enabled form cells,
 * used materials and a signature line. It then leaves two placeholder rows, which SetFiles and
 * SetImages replace with the selected attachments. User data passes through Encode before it
 * enters the markup. The row helpers insert their arguments as given, so callers must encode
 * first.
 */
using System.Collections.Generic;
using System.IO;
using ValroRo;

namespace Prilatix
{
    public static class ReportTemplate
    {
        /// <summary>
        /// Each constant must match, character for character, the markup that FillReport or
        /// GenerateSignatureRow emits, because replacement is a plain string Replace.
        /// ReplaceSignature equals the img tag at the end of GenerateSignatureRow.
        /// </summary>
        public const string ReplaceSignature = "<img id=\"signature\">";
        public const string ReplaceFiles = "<tr id=\"files\"><td colspan=\"2\"></td></tr>";
        public const string ReplaceImages = "<tr id=\"iamges\"><td colspan=\"2\"></td></tr>";

        /// <summary>
        /// Reads fillManager.Cells and PrilatixApp.Config.User without null checks, so both must be
        /// set.
        /// </summary>
        public static string FillReport(BaseFillManager fillManager, BaseFill fill)
        {
            string html = LoadFileContent("fill_report.html");

            // The header value is encoded here because GenerateHeaderRow inserts it raw; the
            // translated labels and the br tag stay unencoded.
            html += GenerateHeaderRow(Language.Translate("req_fulfillments_Fullfilment_lbl") + ": " + Encode(fill.num) + "<br/>" + Language.Translate("fill_travel_duration") + ": " + Encode(fill.DurationVal));
            html += Generate1colRow(Language.Translate("req_fulfillments_description_lbl"), Encode(fill.description));



            // Add Load cell values
            foreach (List<FormCell> sec in fillManager.Cells.Values)
            {
                foreach (var cell in sec)
                {
                    if (cell.IsEnabledInReport)
                    {
                        html += Generate2colRow(Encode(cell.Title), Encode(cell.StringValue));
                    }

                    // Checked for every cell, whether or not that cell is shown in the report.
                    // Right after valid_from comes the work time, valid_to minus valid_from, and,
                    // when other_time is positive, that many seconds as a second duration.
                    // Example: other_time 5400 gives TimeSpan.FromSeconds(5400), 1.5 hours, which
                    // is passed to CalcDuration.
                    if (cell.key == "valid_from")
                    {
                        html += Generate2colRow(Language.Translate("ff_time"), BaseFill.CalcDuration(fill.valid_to - fill.valid_from));
                        if (fill.other_time > 0)
                        {
                            html += Generate2colRow(Language.Translate("req_fulfillments_otherTime_lbl"), BaseFill.CalcDuration(System.TimeSpan.FromSeconds(fill.other_time)));
                        }
                    }

                }
            }

            // Add Used material
            if (fill.MatDocuments != null && fill.MatDocuments.Count > 0)
            {
                // Only added when there is at least one material document, since
                // GenerateWarehouseMovementsTable iterates them without a null check.
                html += GenerateWarehouseMovementsTable(fill);
            }
            // Append signature part
            html += GenerateSignatureRow();
            // Closes the report table. The two placeholders are written after it, character for
            // character, so SetFiles and SetImages can find them.
            html += "</table>";
            html += ReportTemplate.ReplaceFiles;
            html += ReportTemplate.ReplaceImages;
            html += "</body>";
            html += "</html>";

            // Strips every bullet character from the finished HTML, including any inside user
            // values.
            return html.Replace("•", "");
        }

        /// <summary>
        /// Lists the file name of every selected attachment, images included, under a translated
        /// heading. With nothing selected, the placeholder is replaced by an empty string and so
        /// removed.
        /// </summary>
        public static string SetFiles(string html, List<Attachment> items)
        {
            string filesHtml = "";

            foreach (var it in items)
            {
                if (it.isSelected)
                {
                    filesHtml += "<p><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#616263;\">" + Encode(it.filename) + "</span></p>";
                }
            }
            string filesRow = "";
            if (!string.IsNullOrEmpty(filesHtml))
            {
                filesRow = "<p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:12px; color:#000000;\">" + Language.Translate("req_fulfillments_files_lbl") + "</span></b></p>" + filesHtml;
            }

            return html.Replace(ReportTemplate.ReplaceFiles, filesRow);
        }

        /// <summary>
        /// Only selected attachments flagged as images are rendered. A missing downloadPath
        /// triggers a download, and any exception there is swallowed. The path then stays empty, so
        /// the thumbnail or the no-preview message is used instead.
        /// </summary>
        public static string SetImages(string html, List<Attachment> items)
        {
            string filesHtml = "";
            foreach (var it in items)        
            {
                if (it.isSelected && it.IsImage)
                {
                    string attachImageHtml = "";
                    string dataString = "";
                    // Download file if not yet downloaded
                    if (string.IsNullOrEmpty(it.downloadPath))
                    {
                        try
                        {
                            it.downloadPath = ApiPortal.DownloadFile(it.filehash, it.filename);
                        }
                        catch
                        {
                        }
                    }

                    // Use full image or thumbnail
                    if (!string.IsNullOrEmpty(it.downloadPath))
                    {
                        // Local image
                        var localFileBase64 = global::System.Convert.ToBase64String(LoadFileByte(it.downloadPath));
                        // The file is read through LoadFileByte, and Path.Combine returns
                        // downloadPath unchanged when it is rooted. The base64 text is sniffed;
                        // only a Photo or Video result keeps its own MIME type, and anything else
                        // is labelled image/png. Example: content whose base64 starts with the
                        // Video key becomes data:video/mp4;base64,...
                        IAttachmentType mimeTypeC = AttachmentType.GetMimeType(localFileBase64);

                        if (mimeTypeC != null && mimeTypeC != AttachmentType.Unknown && mimeTypeC != AttachmentType.UnknownMime && mimeTypeC != AttachmentType.Document)
                        {
                            // The local image has been validated, try to displayed it in report. Note that some images can't be displayed in the report!
                            dataString = "data:" + mimeTypeC.MimeType + ";base64," + localFileBase64;
                        }
                        else
                        {
                            // Invalid local image, use fallback thumbnail
                            dataString = "data:image/png;base64," + localFileBase64;
                        }

                    }
                    else if (!string.IsNullOrEmpty(it.thumbnail))
                    {
                        // Attachment thumbnail
                        IAttachmentType mimeTypeC = AttachmentType.GetMimeType(it.thumbnail);
                        // The thumbnail is used verbatim as the img src, so it must already be a
                        // usable source such as a data URI.
                        dataString = it.thumbnail;
                    }


                    if (!string.IsNullOrEmpty(dataString))
                    {
                        // The data URI is HTML-encoded before it goes into the src attribute.
                        attachImageHtml = "<img src=\"" + Encode(dataString) + "\"  style=\"display:block;\" width=\"100%\"></img>";
                    }
                    else
                    {                       
                        // No image to display
                        attachImageHtml = "<p><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#000000;\">" + Language.Translate("no_preview_offline") + "</span></p>";
                    }

                    // Each image entry is its encoded file name followed by either the image or
                    // the no-preview message.
                    filesHtml += "<p><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#616263;\">" + Encode(it.filename) + "</span></p>" + attachImageHtml;
                }
            }

            string filesRow = "";
            if (!string.IsNullOrEmpty(filesHtml))
            {
                filesRow = "<p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:12px; color:#000000;\">" + Language.Translate("attached_images") + "</span></b></p>" + filesHtml;
            }

            return html.Replace(ReportTemplate.ReplaceImages, filesRow);            
        }

        /// <summary>
        /// Builds a three-column table with one row per material document: title, issue date, and
        /// price with the document's currency. Each document's entries follow it as a nested row
        /// from GenerateDocumentEntryTable. The whole table is wrapped in a heading row and a row
        /// spanning two columns of the outer report table.
        /// </summary>
        private static string GenerateWarehouseMovementsTable(BaseFill fill)
        {
            // Generate warehouse head
            string imgHead = "<table style=\"overflow:hidden; width: 100%;\"><tr>" +
                              "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#000000; \">" + Language.Translate("cdkes_default_title") + "</span></b></p></th>" +
                              "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#000000; \">" + Language.Translate("prilatix_matdoc_issue_date") + "</span></b></p></th>" +
                              "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#000000; \">" + Language.Translate("prilatix_price_wo_vat") + "</span></b></p></th>" +
                              "</tr>";
            foreach (var it in fill.MatDocuments)
            {
                imgHead = imgHead + "<tr ><td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:11px; color:#616263;\">" + Encode(it.doc_title) + "</span></p></td>" +
                                               "<td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:11px; color:#616263;\">" + DateTimeHelper.DateWithTime(it.issued_at) + "</span></p></td>" +
                                               "<td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:11px; color:#616263;\">" + it.price.ToString() + " " + PrilatixApp.Config.CurrencyById(it.enum_currency_id) + "</span></b></p></td></tr>";


                // Append entries
                if (it.Entries != null && it.Entries.Count > 0)
                {
                    imgHead += GenerateDocumentEntryTable(it);
                }
            }
            imgHead += "</table>";

            string imgHeadRow = "<tr><td colspan=\"2\" style=\"padding-top:15px;\"><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:12px; color:#000000;\">" + Language.Translate("prilatix_warehouse_movements") + "</span></b></p></td></tr><tr><td colspan=\"2\">" + imgHead + "</td></tr>";
            return imgHeadRow;
        }

        /// <summary>
        /// Nested four-column table of name, part number, quantity with unit, and unit price. Every
        /// price uses the parent document's currency. Its heading and body rows span three columns
        /// to fit inside the warehouse table.
        /// </summary>
        private static string GenerateDocumentEntryTable(UsedMaterialDocument parent)
    {
        // Generate warehouse head
        string imgHead = "<table style=\"overflow:hidden; width: 100%; padding-left: 15px; padding-bottom: 15px;\"><tr>" +
                          "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:10px; color:#000000; \">" + Language.Translate("cdkes_default_title") + "</span></b></p></th>" +
                          "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:10px; color:#000000; \">PN</span></b></p></th>" +
                          "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:10px; color:#000000; \">" + Language.Translate("req_proposal_quantity_lbl") + "</span></b></p></th>" +
                          "<th><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:10px; color:#000000; \">" + Language.Translate("req_proposal_unitPrice_lbl") + "</span></b></p></th>" +
                          "</tr>";
        foreach (var it in parent.Entries)
        {
            imgHead = imgHead + "<tr ><td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:10px; color:#797A7C;\">" + Encode(it.name) + "</span></p></td>" +
                                           "<td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:10px; color:#797A7C;\">" + Encode(it.pn) + "</span></p></td>" +
                                           "<td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:10px; color:#797A7C;\">" + it.quantity.ToString() + " " + Encode(it.unit) + "</span></p></td>" +
                                           "<td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:10px; color:#797A7C;\">" + it.unit_price.ToString() +" "+PrilatixApp.Config.CurrencyById(parent.enum_currency_id)+"</span></p></td></tr>";
        }
        imgHead += "</table>";
        string imgHeadRow = "<tr><td colspan=\"3\" ><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:11px; color:#000000;\">"+Language.Translate("prilatix_default_items")+"</span></b></p></td></tr><tr><td colspan=\"3\">" + imgHead + "</td></tr>";
        return imgHeadRow;
    }

        /// <summary>
        /// Ends with the same img tag as ReplaceSignature. The logged-in user's name is encoded;
        /// the translated label is not.
        /// </summary>
        private static string GenerateSignatureRow()
        {
            return "<tr><td colspan=\"2\" style=\"padding-top:20px;\"><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:12px; color:#000000;\">" + Encode(PrilatixApp.Config.User.name) + ",<br/>" + Language.Translate("signature") + ":</span></b></p><br/><img id=\"signature\"></td></tr>";
        }

        /// <summary>
        /// Convert.ToString turns null into an empty string, so null values render as nothing
        /// instead of failing.
        /// </summary>
        private static string Encode(object value)
        {
            return System.Net.WebUtility.HtmlEncode(System.Convert.ToString(value));
        }

        /// <summary>
        /// Any exception while reading the configured logo leaves the logo cell empty instead of
        /// failing the report; value is inserted raw.
        /// </summary>
        private static string GenerateHeaderRow(string value)
        {
            string logo = "";
            try
            {
                logo = "<img  style=\"display:block;\" width=\"100%\"  src=\"" + Encode(PrilatixApp.Config.Logos.main) + "\">";
            }
            catch
            {
            }
            return "<tr><td style=\"width: 50%; padding: 1.2pt 1.2pt 1.2pt 1.2pt; ; border-bottom: 1px solid #E9EDF1; padding-bottom:25px;\" width=\"120\" align=\"center\">" + logo + "</td><td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt; ; border-bottom: 1px solid #E9EDF1; text-align: center; vertical-align: middle;\"><p><b><span style=\"font-family:&quot;Verdana&quot;; font-size:12px; color:#000000; text-align: center;\">" + value + "</span></b></p></td></tr>";
        }

        /// <summary>
        /// Title and value go in as given on two full-width rows, with a colon after the title.
        /// </summary>
        private static string Generate1colRow(string title, string value)
        {
            return "<tr><td colspan=\"2\" style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt;\" width=\"120\"><p><b><span style=\"font - family:&quot;Verdana&quot;;  font-size:11px; color:#000000;\">" + title + ":</span></b></p></td></tr><tr><td colspan=\"2\" style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt; ; border-bottom: 1px solid #E9EDF1;\" valign=\"top\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:11px; color:#797A7C;\">" + value + "</span></p></td></tr>";
        }

        /// <summary>
        /// Puts the label and the value side by side, with the label cell at 30% width.
        /// </summary>
        private static string Generate2colRow(string title, string value)
        {
            return "<tr><td style=\"width: 30%; padding: 1.2pt 1.2pt 1.2pt 1.2pt;  border-bottom: 1px solid #E9EDF1;\" width=\"120\" valign=\"top\"><p><b><span style=\"font - family:&quot;Verdana&quot;;  font-size:11px; color:#797A7C;\">" + title + ":</span></b></p></td><td style=\"padding: 1.2pt 1.2pt 1.2pt 1.2pt; ; border-bottom: 1px solid #E9EDF1;\" valign=\"top\"><p><span style=\"font-family:&quot;Verdana&quot;;  font-size:11px; color:#797A7C;\">" + value + "</span></p></td></tr>";
        }

        /// <summary>
        /// Templates are read from the directory returned by FroalaWebServer.GetPath.
        /// </summary>
        private static string LoadFileContent(string name)
        {
            return File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), name)); 
        }

        /// <summary>
        /// Labels the bytes as PNG whatever their content.
        /// </summary>
        private static string GetImage(string name)
        {
            var bytes = LoadFileByte(name);
            return "data:image/png;base64," + global::System.Convert.ToBase64String(bytes);
        }


        /// <summary>
        /// A rooted name bypasses the server directory, because Path.Combine then returns that name
        /// as it is.
        /// </summary>
        public static byte[] LoadFileByte(string name)
        {
            return File.ReadAllBytes(Path.Combine(FroalaWebServer.GetPath(), name));
        }
    }
}
