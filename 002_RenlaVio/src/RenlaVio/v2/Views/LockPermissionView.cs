/*
 * Shows a notification panel that asks the user to approve or deny a lock permission request. Show
 * stores the request, clears the reply box and builds the message text from the requesting user's
 * name and optional note. The accept and deny buttons send a LockConfirmation, serialized to JSON,
 * through the tray client's WebSocketLockConfirm. It carries the typed reply, the request id and
 * the decision, and the panel then hides. Hide clears the stored request first, so a click after
 * dismissal sends nothing. The Visible override lets a fading handler finish its fade before the
 * panel is actually hidden.
 */
using System;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using Prilatix;
using Cdesk.GRPC;
using RenlaVio;
using RenlaVio.Controls;
using RenlaVio.v2;
using RenlaVio.v2.Controls;
using RenlaVio.v2.IStyle;
using RenlaVio.v2.Views.FormField;
using Eto.Drawing;
using Eto.Forms;
using TextArea = Eto.Forms.TextArea;
using Newtonsoft.Json;
using static RenlaVio.WebSocket;
using static RenlaVio.WebSocket.WebSocketJson;

namespace RenlaVio.v2.Views
{
  public class LockPermissionView : GridPanel
  {
    private RoundedImageButton acceptBtn;
    private Panel border;
    private ImageView closeIcon;
    private RoundedImageButton denyBtn;
    private Label label;
    private DynamicLayout layout;
    private Panel line;
    private Panel line2;
    private ImageView lockIcon;
    private LockPermissionResponse lp;
    private Label subTitle;
    private TextArea textArea;
    private Label userMsg;
    /// <summary>
    /// Counts every request to make the panel visible; the deferred hide compares it before and
    /// after the fade so that a Show arriving mid-fade is not undone.
    /// </summary>
    private int showCount;

    public override bool Visible
    {
      get => base.Visible; 
      set
      {
        // Incremented even when already visible, so any show request during a fade cancels the
        // pending hide.
        if (value)
          showCount++;
        if (Visible != value)
        {
          if (!value)
          {
            // Only hiding is deferred; showing takes effect immediately at the end of the setter.
            if (Handler is v2.Views.FormField.IFadeAwayControl awayControl)
            {
              // Example: a hide starts with showCount at 3; if Show runs during the fade the count
              // becomes 4, so when the fade finishes the panel stays visible.
              int shownAtStart = showCount;
              // The async lambda runs on the UI thread, and its task is not awaited here, so the
              // setter returns before the fade ends.
              Eto.Forms.Application.Instance.Invoke<Task>(async () =>
              {
                try
                {
                  await awayControl.FadeAway();
                  if (shownAtStart == showCount)
                    base.Visible = value;
                }
                catch
                {
                  // A failed fade still hides the panel, subject to the same reshown check.
                  if (shownAtStart == showCount)
                    base.Visible = value;
                }
              });
              // Skips the immediate hide below; base.Visible stays true until the fade completes.
              return;
            }
          }
          base.Visible = value;
        }
      }
    }

    public LockPermissionView()
    {
      InitLayout();
    }

    public void Hide()
    {
      // Clearing the request makes the button handlers send nothing once the panel is dismissed.
      lp = null;
      this.Visible = false;
    }

    public void Show(LockPermissionResponse _lp)
    {
      lp = _lp;
      // Cleared so that a reply typed for an earlier request is not sent with this one.
      this.textArea.Text = "";
      // Builds the translated label, a space and the user name, and appends the note on a new line
      // only when it is non-empty. For example, userName "u1" with message "m" gives "<label>
      // u1\nm".
      string text = Language.Translate("lock_lock_permission_lbl") + " " + lp.args.userName;
      if (!string.IsNullOrEmpty(lp.args.message))
        text = text + "\n" + lp.args.message;
      this.userMsg.Text = text;
      this.Visible = true;
    }

    protected override void OnLoad(EventArgs e)
    {
      // Attached on load and detached in OnUnLoad, so a panel that is loaded again does not
      // subscribe twice.
      closeIcon.MouseUp += CloseIcon_MouseUp;
      acceptBtn.MouseUp += AcceptBtn_MouseUp;
      denyBtn.MouseUp += DenyBtn_MouseUp;
      base.OnLoad(e);
    }
    
    protected override void OnUnLoad(EventArgs e)
    {
      closeIcon.MouseUp -= CloseIcon_MouseUp;
      acceptBtn.MouseUp -= AcceptBtn_MouseUp;
      denyBtn.MouseUp -= DenyBtn_MouseUp;
      base.OnUnLoad(e);
    }

    private void AcceptBtn_MouseUp(object sender, MouseEventArgs e)
    {
      if (lp != null)
      {
        // When there is no tray client, nothing is sent, but the panel still hides below.
        PrilatixApplication.PrilatixInstance.TrayClient?.WebSocketLockConfirm(new Cdesk.GRPC.RawData()
        {
          Data = Newtonsoft.Json.JsonConvert.SerializeObject(new LockConfirmation()
          {
            message = textArea.Text,
            lockId = lp.args.id,
            confirmed = true
          })
        });
      }
      this.Hide();
    }

    private void CloseIcon_MouseUp(object sender, MouseEventArgs e)
    {
      this.Hide();
    }

    /// <summary>
    /// Sends the same payload as accept, including the typed reply, but with confirmed set to
    /// false.
    /// </summary>
    private void DenyBtn_MouseUp(object sender, MouseEventArgs e)
    {
      if (lp != null)
      {
        PrilatixApplication.PrilatixInstance.TrayClient?.WebSocketLockConfirm(new Cdesk.GRPC.RawData()
        {
          Data = Newtonsoft.Json.JsonConvert.SerializeObject(new LockConfirmation()
          {
            message = textArea.Text,
            lockId = lp.args.id,
            confirmed = false
          })
        });
      }
      this.Hide();
    }

    private void InitLayout()
    {
      this.Style = "FadeInNotificationPanel";
      // Sets the base property directly so the panel starts hidden without counting as a show or
      // starting a fade.
      base.Visible = false;
      border = new Panel
      {
        Style = "NotificationDropShadow",
        BackgroundColor = PrilatixColors.DefaultBackground
      };
      // The shadow panel uses the same 6 radius as the layout so their corners line up.
      border.Rounded(6);
      border.Margin(2, 2, 2, 2);

      layout = new DynamicLayout();
      layout.Rounded(6);
      this.Padding = new Padding(10, 10);
      // The layout reuses the panel's 10,10 padding.
      layout.Padding = Padding;
      layout.DefaultSpacing = new Size(3, 6);
      
      lockIcon = new ImageView()
      {
        Image = ResourcesManager.GetImage("ico-unlock-grey")
      };
      this.label = new Label()
      {
        Font = FormHelper.PoppinsRegular11,
        BackgroundColor = Colors.Transparent,
        TextColor = PrilatixColors.DefaultForeground,
        Text = Language.Translate("record_take_lock"),
      };
      closeIcon = new ImageView()
      {
        Image = ResourcesManager.GetImage("ico-close"),
        Cursor = Cursors.Pointer ,
      };
      
      line = new Panel()
      {
        Height = 1,
        BackgroundColor = PrilatixColors.DefaultBorder
      };
      this.subTitle = new Label()
      {
        Font = FormHelper.PoppinsRegular,
        BackgroundColor = Colors.Transparent,
        TextColor = PrilatixColors.DefaultForeground,
        Text = Language.Translate("record_lock_message_for_user"),
      };

      this.textArea = new TextArea()
      {
        BackgroundColor = Colors.Transparent,
        Font = FormHelper.PoppinsRegular,

      };
      textArea.SetPlainEditableStyle();

      line2 = new Panel()
      {
        Height = 1,
        BackgroundColor = PrilatixColors.DefaultBorder
      };
      this.userMsg = new Label()
      {
        Font = FormHelper.PoppinsRegular,
        BackgroundColor = Colors.Transparent,
        TextColor = PrilatixColors.DefaultForeground,
      };

      acceptBtn = new RoundedImageButton(4, false)
      {
        Height = 35,
        Text = Language.Translate("prilatix_action_approve"),
        BackgroundColor = PrilatixColors.NotificationBoxSuccess,
        TextColor = PrilatixColors.WSUnlockBtnForeground,
        Cursor = Cursors.Pointer
      };
      denyBtn = new RoundedImageButton(4, false)
      {
        Height = 35,
        Text = Language.Translate("prilatix_action_deny"),
        BackgroundColor = PrilatixColors.NotificationBoxError,
        TextColor = PrilatixColors.WSUnlockBtnForeground,
        Cursor = Cursors.Pointer
      };
      
      // Rows from top to bottom: the header with icon, title and close icon; a separator; the
      // subtitle; the reply box; a second separator; the request text; and the buttons.
      layout.BeginVertical();
      layout.BeginHorizontal();
      layout.Add(lockIcon,false,false);
      layout.Add(label,true,true);
      layout.Add(closeIcon,false,false);
      layout.EndHorizontal();
      layout.EndVertical();

      layout.BeginVertical();
      layout.Add(line,true,true);
      layout.EndVertical();
      
      layout.BeginVertical();
      layout.Add(subTitle,true,true);
      layout.EndVertical();
      
      layout.BeginVertical();
      layout.Add(subTitle,true,true);
      layout.EndVertical();
      
      layout.BeginVertical();
      // The reply area is wrapped in a rounded StackLayout with 1 padding on the read-only
      // background, so the text area stretches across the full width.
      layout.Add(new StackLayout
      {
        Style = "rounded",
        Padding = 1,
        BackgroundColor = PrilatixColors.ReadOnlyFieldBackground,
        Tag = 5,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        Items = { new StackLayoutItem { Control = textArea, Expand = true } }
      }, true, true);
      layout.EndVertical();

      layout.BeginVertical();
      layout.Add(line2,true,true);
      layout.EndVertical();
      
      layout.BeginVertical();
      layout.Add(userMsg,true,true);
      layout.EndVertical();
      
      layout.BeginVertical();
      layout.BeginHorizontal();
      // Both buttons expand horizontally but not vertically, so they share the row width.
      layout.Add(acceptBtn, true, false);
      layout.Add(denyBtn, true, false);
      layout.EndHorizontal();
      layout.EndVertical();
      
      // The shadow border goes into Panel1 and the content layout into Panel2 of the GridPanel
      // base.
      Panel1 = border;
      Panel2 = layout;
    }
  }
}
