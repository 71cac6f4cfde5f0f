/*
 * Lists the user's avatars from the server and lets the user choose one or upload a new image by
 * dropping a file. A dropped image is cropped to a square and given rounded corners so it becomes
 * a circle. It is then written as a temporary PNG under Path, posted as base64 and selected.
 * Choosing an avatar and uploading one both end the same way: the avatar is selected on the
 * server, its file is downloaded, and the bytes are stored as base64 in the user config, which is
 * also saved locally as setting id 2. Network work runs on background tasks, and UI changes return
 * through Application.Instance.Invoke.
 */
using Prilatix;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Eto.Forms;
using RestSharp;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Eto.Drawing;
using Newtonsoft.Json;
using RenlaVio;

namespace RenlaVio
{
	public class DialogAvatars : Dialog
	{
		
		private WrapPanel wrapPanel;

		private List<Avatar> Items { get; set; }

		private CellFileDropTarget dropTarget;

		private StackLayout layout;
		private Spinner spinner;

		private DialogProgressBar dialogProgressBar;

		/// <summary>
		/// Folder for the temporary PNG: the app base directory on Mac, otherwise a "PRILATIX
		/// Desktop client" folder under the user's application data.
		/// </summary>
		string Path
		{
			get
			{
				if (PrilatixApplication.PrilatixInstance.GetPlatform == RenlaVio.Platform.Mac)
				{
					return AppDomain.CurrentDomain.BaseDirectory;
				}
				return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRILATIX Desktop client");
			}
		}
		public DialogAvatars()
		{
			this.layout = new StackLayout
			{
				Orientation = Orientation.Vertical,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				VerticalContentAlignment = VerticalAlignment.Center
			};

			this.spinner = new Spinner { Size = new Eto.Drawing.Size(100, 100), Style = "unified", Enabled = true };

			this.wrapPanel = new WrapPanel
			{
				BackgroundColor = ColorHelper.White,
				Width = 800
			};

			this.dropTarget = new CellFileDropTarget(this, this.layout, (file) =>
			{
				byte[] imageBytes = null;
				using (var image = SixLabors.ImageSharp.Image.Load(file))
				{
					// The square side is the shorter edge and the corner radius is half of it, so
					// a 300x200 image becomes a 200x200 circle with radius 100.
					int size = Math.Min(image.Width, image.Height);
					using var avatar = image.Clone(x => x.ConvertToAvatar(new SixLabors.ImageSharp.Size(size, size), size / 2));
					string fileName = DateTimeHelper.ConvertToTimestamp(DateTime.UtcNow) + ".png";
					string fullName = System.IO.Path.Combine(this.Path, fileName);
					// The image is written to disk and read back to get its PNG bytes, then the
					// file is deleted.
					avatar.Save(fullName);
					imageBytes = System.IO.File.ReadAllBytes(fullName);
					System.IO.File.Delete(fullName);
				}
				ShowProgressBar("");
				System.Threading.Tasks.Task.Factory.StartNew(() => {
					var response = ApiPortal.PostObject<List<Avatar>>("api/user/avatar", new Avatar { base64String = System.Convert.ToBase64String(imageBytes) });
					Avatar data = null;
					try
					{
						// A null or empty response leaves data null, and the else branch only
						// hides the progress bar.
						data = response.Data[0];
					}
					catch { }
					
					if (data != null)
					{
						var selected = ApiPortal.PostObject<Avatar>("api/user/avatar/selectavatar", data).Data;
						if (selected == null)
						{
							HideProgressBar();
							return;
						}
						var request1 = new RestSharp.RestRequest(selected.file_path, RestSharp.Method.GET);

						// The client base URL is built with the default GetServerProtocol
						// arguments for the file download and rebuilt with false as the second
						// argument right after.
						Connection.Client.BaseUrl = new System.Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server));
						var result = Connection.Client.Execute(request1);
						Connection.Client.BaseUrl = new System.Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server, false));
						if (result.RawBytes == null)
						{
							HideProgressBar();
							return;
						}

						// The downloaded bytes become the cached avatar; the whole user config is
						// serialized to JSON and stored under setting id 2.
						PrilatixApp.Config.User.avatarBase64 = System.Convert.ToBase64String(result.RawBytes);
						var jsonSettings = JsonConvert.SerializeObject(PrilatixApp.Config.User);
						PrilatixRepository.SaveItem(new DbSetting
						{
							id = 2,
							value = jsonSettings
						});

						Application.Instance.Invoke(() => HideProgressBar());
						// Reloads the list so the uploaded avatar appears.
						Application.Instance.Invoke(() => Refresh());
					}
					else
					{
						HideProgressBar();
					}
				});
			});

			this.BackgroundColor = ColorHelper.White;
			Content = new Scrollable
			{
				Content = this.layout,
				Width = 800
			};
			ClientSize = new Eto.Drawing.Size(800, 600);
			Resizable = false;
			Style = "modal";
			ShowInTaskbar = true;
		}

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			// Avatars are reloaded every time the dialog is shown.
			Refresh();
		}

		/// <summary>
		/// Opens a modal progress dialog only when none is visible, so repeated calls don't stack
		/// dialogs; the work goes through Invoke, so background tasks can call it.
		/// </summary>
		public void ShowProgressBar(string title)
		{

			Application.Instance.Invoke(() =>
			{
				if (this.dialogProgressBar == null || !this.dialogProgressBar.Visible)
				{
					this.dialogProgressBar = new DialogProgressBar(title);
					this.dialogProgressBar.ShowModalAsync();
				}
			});
		}

		/// <summary>
		/// Closes and forgets the progress dialog; errors from Close are ignored.
		/// </summary>
		public void HideProgressBar()
		{
			Application.Instance.Invoke(() =>
			{
				if (this.dialogProgressBar != null)
				{
					try
					{
						dialogProgressBar.Close();
					}
					catch { }
					this.dialogProgressBar = null;
				}
			});
		}
		/// <summary>
		/// Shows the spinner above an empty panel and fetches avatars with base64 data on a
		/// background task. It then builds one clickable image per avatar on the UI thread and
		/// removes the spinner.
		/// </summary>
		private void Refresh()
		{
			this.wrapPanel.Items.Clear();
			this.layout.Items.Clear();
			this.layout.Items.Add(new StackLayoutItem { Control = this.spinner, HorizontalAlignment = HorizontalAlignment.Center });
			this.layout.Items.Add(this.wrapPanel);
			dropTarget.Init(-1);
			System.Threading.Tasks.Task.Factory.StartNew(() => {
				Items = ApiPortal.GetList<Avatar>("api/user/avatar?loadBase64=true");
				Eto.Forms.Application.Instance.Invoke(() => {
					foreach(var item in Items)
					{
						// Avatars without base64 data get no image.
						if (!string.IsNullOrEmpty(item.base64String))
						{
							var imageView = new ImageView();
							var imageBytes = System.Convert.FromBase64String(item.base64String);
							imageView.Image = new Bitmap(imageBytes);
							imageView.Size = imageView.Image.Size;
							imageView.MouseUp += (s, e) =>
							{
								// Clicking an image asks for confirmation; OK selects that avatar
								// on the server and caches its file the same way the upload does.
								var dialogOkCancel = new DialogOkCancel("Avatar", "","OK", "cancel")
								{
									PositiveAction = () =>
									{
										this.ShowProgressBar("");
										System.Threading.Tasks.Task.Factory.StartNew(() =>
										{
											var selected = ApiPortal.PostObject<Avatar>("api/user/avatar/selectavatar", item).Data;
											if (selected == null)
											{
												HideProgressBar();
												return;
											}
											var request = new RestSharp.RestRequest(selected.file_path, RestSharp.Method.GET);

											Connection.Client.BaseUrl = new System.Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server));
											var result = Connection.Client.Execute(request);
											Connection.Client.BaseUrl = new System.Uri(Connection.GetServerProtocol(PrilatixApp.Config.Server, false));
											if (result.RawBytes == null)
											{
												HideProgressBar();
												return;
											}

											PrilatixApp.Config.User.avatarBase64 = System.Convert.ToBase64String(result.RawBytes);
											var jsonSettings = JsonConvert.SerializeObject(PrilatixApp.Config.User);
											PrilatixRepository.SaveItem(new DbSetting 
											{ 
												id = 2,
												value = jsonSettings 
											});

											Application.Instance.Invoke(() => HideProgressBar());
										});
									}
								};
								var view = new Eto.Forms.ImageView();
								view.Image = new Bitmap(imageBytes);
								dialogOkCancel.ImageView = view;
								dialogOkCancel.ShowModal();
							};
							this.wrapPanel.Items.Add(imageView);
						}
					}
					// Index 0 is the spinner added at the start of Refresh.
					layout.Items.RemoveAt(0);
					this.wrapPanel.Init();
				});
			});
		}
	}

	public static class Helper
	{
		/// <summary>
		/// Crop-resizes to the target size, then cuts away the corners with the given radius.
		/// </summary>
		public static IImageProcessingContext ConvertToAvatar(this IImageProcessingContext processingContext, SixLabors.ImageSharp.Size size, float cornerRadius)
		{
			return processingContext.Resize(
				new ResizeOptions
				{
					Size = size,
					Mode = ResizeMode.Crop
				})
				.ApplyRoundedCorners(cornerRadius);
		}

		/// <summary>
		/// Each corner shape is filled with DestOut composition, which clears the image where the
		/// shape is drawn; the fill only supplies coverage, so its red color never shows.
		/// </summary>
		public static IImageProcessingContext ApplyRoundedCorners(this IImageProcessingContext ctx, float cornerRadius)
		{
			SixLabors.ImageSharp.Size size = ctx.GetCurrentSize();
			IPathCollection corners = BuildCorners(size.Width, size.Height, cornerRadius);

			ctx.SetGraphicsOptions(new GraphicsOptions()
			{
				Antialias = true,
				AlphaCompositionMode = PixelAlphaCompositionMode.DestOut

			});

			foreach (var c in corners)
			{
				ctx = ctx.Fill(SixLabors.ImageSharp.Color.Red, c);
			}
			return ctx;
		}

		/// <summary>
		/// The top-left corner is a radius-sized square minus the circle, offset by half a pixel.
		/// The other three are rotations of it moved to the edges; e.g. width 200 and radius 100
		/// give bounds about 100 wide, so rightPos = 200 - 100 + 1 = 101.
		/// </summary>
		public static IPathCollection BuildCorners(int imageWidth, int imageHeight, float cornerRadius)
		{

			var cornerTopLeft = new RectangularPolygon(-0.5f, -0.5f, cornerRadius, cornerRadius)
				.Clip(new EllipsePolygon(cornerRadius - 0.5f, cornerRadius - 0.5f, cornerRadius));

			float rightPos = imageWidth - cornerTopLeft.Bounds.Width + 1;
			float bottomPos = imageHeight - cornerTopLeft.Bounds.Height + 1;
			IPath cornerTopRight = cornerTopLeft.RotateDegree(90).Translate(rightPos, 0);
			IPath cornerBottomLeft = cornerTopLeft.RotateDegree(-90).Translate(0, bottomPos);
			IPath cornerBottomRight = cornerTopLeft.RotateDegree(180).Translate(rightPos, bottomPos);

			return new PathCollection(
				cornerTopLeft,
				cornerBottomLeft,
				cornerTopRight,
				cornerBottomRight
			);
		}
	}
}
