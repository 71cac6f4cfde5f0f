#pragma warning disable 1591

namespace RenlaVio.Template
{
    #line 1 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
    using System;
    

    #line default
    #line hidden
    
    #line 2 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
    

    #line default
    #line hidden
    
    #line 3 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
    using System.IO;
    

    #line default
    #line hidden
    
    #line 4 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
    using Prilatix;
    

    #line default
    #line hidden

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorTemplatePreprocessor", "16.8.0.262")]
    public class AcceptanceSteps : TemplateBase
    {
        #line hidden
        public ApprovalStepManager Model { get; set; }
#line 6 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
            

#line default
#line hidden


        public override void Execute()
        {

            WriteLiteral("\n");

            WriteLiteral("<html>\n" +
                "<head>\n" +
                "    <meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\" />\n" +
                "    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no\">\n" +
                "    <style>\n");

#line 16 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                   WriteLiteral(Model.LoadCss());

#line default
#line hidden
            WriteLiteral("\r\n" +
                "    </style>\r\n" +
                "    <script>var callMethod = function (action, type, id, name) {\r\n" +
                "            var addToDesc = false;\r\n" +
                "            var note = \"\";\r\n" +
                "\r\n" +
                "            if (type === \"part\") {\r\n" +
                "                addToDesc = document.getElementById(\"add_to_description_part_\" + id).checked;\r\n" +
                "                if (document.getElementById(\"processed_note_part\" + id) !== null) {\r\n" +
                "                    note = document.getElementById(\"processed_note_part\" + id).value;\r\n" +
                "                }\r\n" +
                "            }\r\n" +
                "            if (type === \"step\") {\r\n" +
                "                addToDesc = document.getElementById(\"add_to_description_\" + id).checked;\r\n" +
                "                if (document.getElementById(\"processed_note_\" + id) !== null) {\r\n" +
                "                    note = document.getElementById(\"processed_note_\" + id).value;\r\n" +
                "                }\r\n" +
                "            }\r\n" +
                "\r\n" +
                "            var message = action + \"%^&\" + type + \"%^&\" + id + \"%^&\" + name + \"%^&\" + addToDesc + \"%^&\" + note;\r\n" +
                "\r\n" +
                "            try { window.external.notify_(message); } catch (e) { }\r\n" +
                "            try { window.external.notify(message); } catch (e) { }           \r\n" +
                "            try { chrome.webview.hostObjects.mdevice.Notify(message); } catch (e) { }    \r\n" +
                "            try { mdevice.notify(message); } catch (e) { }\r\n" +
                "            try { window.webkit.messageHandlers.notify.postMessage(message); } catch (e) { }\r\n" +
                "\r\n" +
                "        };</script>\r\n" +
                "</head>\r\n" +
                "<body style=\"background-color: #ffffff;\">\n" +
                "    <div class=\"panel\">\n" +
                "        <div class=\"panel-body\">\n" +
                "            <div class=\"col-sm-12 col-lg-6 acceptance-steps\">\n" +
                "                <ol>\n");

#line 34 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                     if (Model.approval.steps != null)
                    {
                        foreach (var step in Model.approval.steps)
                        {

#line default
#line hidden
            WriteLiteral("                            <li");

            WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[]{
            System.Tuple.Create<string, object, bool>("", new System.Action<System.IO.TextWriter>(
                        (System.IO.TextWriter __razor_attribute_value_writer)  => {

#line 37 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                              switch (step.processed_state)
                                {
                                    case 3:
                                        Write("accepted");
                                        break;
                                    case 4:
                                        Write("refused");
                                        break;
                                    default:
                                        Write("waiting");
                                        break;
                                }
                               if (Model.approval.type == 1)
                               {
                                   Write(" serial");
                               }

#line default
#line hidden
            } 
            )
            ,false)});


            WriteLiteral(">\n\n");

            WriteLiteral(new Step(){ Model = step, Parent = this}.GenerateString());

#line default
#line hidden
            WriteLiteral("\n\n                            </li>\n");

#line 61 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                        }
                    }

#line default
#line hidden
            WriteLiteral("                    <li class=\"no-style\">\n" +
                "                        <div");

            WriteAttribute("class", " class=\"", "\"", new System.Tuple<string, object, bool>[]{
            System.Tuple.Create<string, object, bool>("", new System.Action<System.IO.TextWriter>(
                        (System.IO.TextWriter __razor_attribute_value_writer)  => {

#line 65 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                            switch (Model.approval.state)
                                {
                                    case 2:
                                        Write("col-result-approved");
                                        break;
                                    case 3:
                                        Write("col-result-declined");
                                        break;
                                    default:
                                        Write( "col-result");
                                        break;
                                }

#line default
#line hidden
            } 
            )
            ,false)});


            WriteLiteral(">\n                            <h6>");

#line 76 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                           Write(Prilatix.Language.Translate("approval_result"));

#line default
#line hidden
            WriteLiteral("</h6>\n                            <p>");

#line 77 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                          Write(Prilatix.Language.Translate("approvedCount") + ": " + Model.approval.approved_count.ToString());

#line default
#line hidden
            WriteLiteral("</p>\n                            <p>");

#line 78 " base/RenlaVio/ViewModels/Detail/ApprovalPanel/AcceptanceSteps.cshtml"
                          Write(Prilatix.Language.Translate("declinedCount") + ": " + Model.approval.declined_count.ToString());

#line default
#line hidden
            WriteLiteral("</p>\n                        </div>\n                    </li>\n                </ol>\n            </div>\n        </div>\n    </div>\n</body>\n\n</html>");

        }
    }
}
#pragma warning restore 1591
