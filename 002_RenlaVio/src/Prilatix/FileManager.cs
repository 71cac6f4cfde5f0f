using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Eto.Forms;
using RenlaVio.v2.Views.FormField;

namespace Prilatix
{
    /// <summary>
    /// Attachments of records: sending new files to the server and the form cells that show
    /// them.
    /// </summary>
    public static class FileManager
    {
        /// <summary>
        /// Uploads every attachment that is not on the server yet (no filehash, filename is a
        /// local path) and stores the hash the server gives it. The files of custom properties
        /// (file lists and signatures) go too. Files that fail stay local for a later try.
        /// </summary>
        public static void UploadFiles(List<Attachment> files, List<CustomProperty> properties = null)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    Upload(file);
                }
            }

            if (properties == null)
            {
                return;
            }
            foreach (var property in properties)
            {
                if (property?.values == null)
                {
                    continue;
                }
                foreach (var value in property.values)
                {
                    if (value?.baseproperties == null)
                    {
                        continue;
                    }
                    foreach (var baseProperty in value.baseproperties)
                    {
                        if (baseProperty.file_list != null)
                        {
                            foreach (var file in baseProperty.file_list)
                            {
                                Upload(file);
                            }
                        }
                        Upload(baseProperty.signature_data);
                    }
                }
            }
        }

        private static void Upload(Attachment file)
        {
            if (file == null || file.delete || !string.IsNullOrEmpty(file.filehash) || string.IsNullOrEmpty(file.filename) || !File.Exists(file.filename))
            {
                return;
            }

            try
            {
                file.IsUploading = true;
                var result = ApiPortal.UploadFile(Path.GetFileName(file.filename), File.ReadAllBytes(file.filename));
                if (result?.Data != null && !string.IsNullOrEmpty(result.Data.hash))
                {
                    file.filehash = result.Data.hash;
                    if (result.Data.filesize > 0)
                    {
                        file.filesize = result.Data.filesize;
                    }
                }
            }
            catch (Exception e)
            {
                PrilatixLogger.Log(MethodBase.GetCurrentMethod().DeclaringType + "/" + MethodBase.GetCurrentMethod().Name, e, file.filename, false);
            }
            finally
            {
                file.IsUploading = false;
            }
        }

        /// <summary>
        /// A cell that shows one attachment of files. Deleting it marks a file on the server for
        /// deletion, or drops a file that was never sent, and then refresh runs.
        /// </summary>
        public static FormCell GetFileCell(Panel controller, StackLayout layout, List<Attachment> files, Attachment file, Action refresh, bool canDelete = false)
        {
            return new FormCell(controller)
            {
                key = "file_" + file.id,
                Enabled = () => !file.delete,
                Required = false,
                DoNotFormatTitlle = true,
                Title = Path.GetFileName(file.filename),
                FieldValue = () => file.delete,
                LoadAction = obj => (obj as FormCell.IView).Data = file,
                SaveAction = obj =>
                {
                    if (string.IsNullOrEmpty(file.filehash))
                    {
                        Attachment.Remove(files, file);
                    }
                    else
                    {
                        file.delete = true;
                    }
                    refresh?.Invoke();
                },
                View = new RenlaVio.CellFile(controller, layout, canDelete)
            };
        }

        /// <summary>
        /// A cell with an attachment browser over files; the list is edited in place.
        /// </summary>
        public static FormCell GetAttachmentBrowser(List<Attachment> files, string key, bool hardDelete, string title)
        {
            return new FormCell(null)
            {
                key = key,
                Enabled = () => true,
                Required = false,
                DoNotFormatTitlle = true,
                Title = title,
                FieldValue = () => files.Count,
                LoadAction = obj => (obj as FormCell.IView).Data = files,
                SaveAction = obj =>
                {
                    if (obj is List<Attachment> list && !ReferenceEquals(list, files))
                    {
                        files.Clear();
                        files.AddRange(list);
                    }
                },
                View = new AttachmentField { HardDelete = hardDelete, BrowserTitle = title }
            };
        }

        /// <summary>
        /// A cell for the signature of a custom property; the signature is kept as an
        /// attachment in signature_data.
        /// </summary>
        public static FormCell GetSignatureSelect(CustomProperty.BaseProperty baseProperty, string key, bool required, string title)
        {
            return new FormCell(null)
            {
                key = key,
                Enabled = () => true,
                Required = required,
                DoNotFormatTitlle = true,
                Title = title,
                FieldValue = () => baseProperty.signature_data,
                LoadAction = obj => (obj as FormCell.IView).Data = baseProperty.signature_data,
                SaveAction = obj => baseProperty.signature_data = obj as Attachment,
                View = new SignatureField()
            };
        }
    }
}
