/*
 * Shows an approval's steps in an embedded web view and turns messages from that page into API
 * calls. Init creates the web view once on the UI thread, connects its notifications to
 * CallMethod, and places it in the layout. InitViews then renders the AcceptanceSteps template
 * with this manager as its model and loads the resulting HTML. CallMethod checks a delimited
 * message, then on a background task sends a PUT, resyncs the panel's object, and reports the
 * server's error or success text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Prilatix;
using RenlaVio;
using RenlaVio.Template;
using Eto.Forms;
using Newtonsoft.Json;

#nullable enable

namespace Prilatix
{
    public class ApprovalStepManager : ObjectBaseManager
    {

        private ApprovalDetailPanel? controller;
        private StackLayout layout;

        private Approval? _approval;
        public Approval? approval
        {
            get
            {
                if (controller == null)
                {
                    return _approval;
                }
                return controller.Object;
            }

        }

        /// <summary>
        /// Created once in Init and reused, so repeated Init calls do not attach a second notify
        /// handler.
        /// </summary>
        private SimpleWebView2? webView;

        public override IListItem RefItem
        {
            get => approval!;
            protected set => _approval = value as Approval;
        }

        public ApprovalStepManager(ApprovalDetailPanel controller, StackLayout layout) : base(controller, layout)
        {
            this.controller = controller;
            this.layout = layout;
        }

        public ApprovalStepManager()
        {

        }
        public override void BulkInit()
        {
        }

        protected override void InitDataSets()
        {
        }
        /// <summary>
        /// Cache for LoadCss; an empty string means the files have not been read yet.
        /// </summary>
        private string css = "";
        public override void Init()
        {
            UIThread(() =>
            {
                if (webView == null)
                {
                    webView = new SimpleWebView2();
                    webView.OnNotify += (s, msg) => {
                        CallMethod(msg);

                    };
                }
                // Skipped when the parameterless constructor left layout unset; the web view is
                // then created but not placed anywhere.
                if (layout != null)
                {
                    layout.Items.Clear();
                    layout.Items.Add(new StackLayoutItem(webView, true));
                }
                InitViews();
               
            });
        }

        public override void InitViews()
        {
            Cells = new Dictionary<FormCell.Section, List<FormCell>>();

            var html = GetTemplate();

            UIThread(() =>
            {
                webView!.LoadHtml(html);
            });
        }

        public void CallMethod(string message)
        {
            // The message must split into exactly six parts. res[0], res[1] and res[2] form the
            // URL, and res[3] to res[5] become stepName, showInDescription and note. For example,
            // a%^&12%^&34%^&n%^&s%^&text sends a PUT to api/approval/12/a/34 with note text. An
            // empty note is rejected unless res[0] is revoke.
            var res = message.Split("%^&");
            if (res.Length != 6 || (string.IsNullOrEmpty(res[5]) && res[0] != "revoke"))
            {
                UIThread(() =>
                {
                    ShowAlertMsg(Language.Translate("cdesk_fill_required_fields_lbl"), "");
                });
                return;
            }

            // Runs the request off the UI thread; only the progress dialog and the alerts are sent
            // back through UIThread.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                UIThread(() =>
                {
                    controller!.ShowProgressDialog();
                });
                var response = ApiPortal.PutObject<bool>($"api/approval/{res[1]}/{res[0]}/{res[2]}", new ApprovalStepPut()
                {
                    stepName = res[3],
                    showInDescription = res[4],
                    note = res[5]
                });
                // Resyncs the panel's object whether or not the call succeeded, and before the
                // progress dialog closes.
                controller!.SyncObject();
                UIThread(() =>
                {
                    controller!.HideProgressDialog();
                    var error = response.Msg.GetErr();
                    var ok = response.Msg.GetMsg();
                    // An error message takes precedence: it is shown, and any success text is then
                    // skipped.
                    if (!string.IsNullOrEmpty(error))
                    {
                        ShowAlertMsg(error, "");
                        return;
                    }

                    if (!string.IsNullOrEmpty(ok))
                    {
                        ShowAlertMsg(ok, "");
                    }
                });
            });


        }



        /// <summary>
        /// Reads the five style files once and joins them with newlines, then returns the cached
        /// string on later calls. Bootstrap comes first and acceptanceSteps last, so at equal
        /// specificity the later files override the earlier ones.
        /// </summary>
        public string LoadCss()
        {
            if (!string.IsNullOrEmpty(css))
            {
                return css;
            }
            string t = File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), "Template/styles/theme.css"));
            string g = File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), "Template/styles/guest.css"));
            string d = File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), "Template/styles/core.css"));
            string a = File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), "Template/styles/acceptanceSteps.css"));
            string b = File.ReadAllText(Path.Combine(FroalaWebServer.GetPath(), "Template/styles/bootstrap.css"));
            css = b + "\n" + g + "\n" + d + "\n" + t + "\n" + a;
            return css;
        }

        public string GetTemplate()
        {
            return new AcceptanceSteps() { Model = this }.GenerateString();
        }

     

        /// <summary>
        /// Request body for the PUT. note is the only non-nullable member and always comes from the
        /// sixth message part.
        /// </summary>
        public class ApprovalStepPut
        {
            public string note { get; set; }
            public string? showInDescription { get; set; }

            public string? stepName { get; set; }
        }
    }
}
