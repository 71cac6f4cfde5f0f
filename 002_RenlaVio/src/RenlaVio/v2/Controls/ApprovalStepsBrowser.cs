/*
 * Eto control whose platform handler is picked through the Handler attribute. The Approval
 * property reads and writes straight through to that handler, and OnJSReceived passes strings back
 * out to subscribers as JSMessageReceived events.
 */
using Eto;
using Eto.Forms;
using Eto.Drawing;
using System;
using Prilatix;

namespace RenlaVio.v2.Controls
{
    [Handler(typeof(ApprovalStepsBrowser.IHandler))]
    public class ApprovalStepsBrowser : Control
    {
        public event EventHandler<string> JSMessageReceived;

        public Approval Approval
        {
            get { return Handler.Approval; }
            set { Handler.Approval = value; }
        }

        public new IHandler Handler
        {
            get { return (IHandler)base.Handler; }
        }

        public void OnJSReceived(string str)
        {
            // When nothing is subscribed, the message is dropped.
            JSMessageReceived?.Invoke(this, str);
        }

        public ApprovalStepsBrowser()
        {
        }

        public new interface IHandler : Control.IHandler
        {
            Approval Approval { get; set; }
        }
    }
}
