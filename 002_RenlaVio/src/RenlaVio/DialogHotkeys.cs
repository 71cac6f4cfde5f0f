/*
 * Window with a fixed, translated reference of keyboard shortcuts grouped by area, plus a checkbox
 * that toggles tab headers. The checkbox handler is attached in OnLoad and detached in OnUnLoad;
 * each change updates the local config and posts the inverted value to the server. Separately,
 * static LoadHotkeys reads a JSON list of configurable hotkeys from a stored setting, seeding and
 * saving defaults when the setting is absent. AddRow, T_KeyDown and CheckHotkey build editable
 * rows and write a captured key combination back to that same setting.
 */
using System;
using System.Collections.Generic;
using Prilatix;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json;

namespace RenlaVio
{
    public class DialogHotkeys : Form
    {
        /// <summary>
        /// Outer key is a translated group title; the inner map goes from shortcut text to a
        /// translated description. The whole map is built when the instance is created, so texts
        /// follow the language active at that moment.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string>> Hotkeys = new Dictionary<string, Dictionary<string, string>>
        {
            {
                Language.Translate("table"),
                new Dictionary<string, string>()
                {
                    { "CTRL + ENTER", Language.Translate("hotkey_ctrl_enter") },
                    { "ALT + END", Language.Translate("hotkey_ctrl_alt") },
                    { "CTRL + S", Language.Translate("hotkey_ctrl_s") },
                    { "CTRL + SHIFT + S", Language.Translate("hotkey_ctrl_shift_s") },
                    { "CTRL + N", Language.Translate("hotkey_ctrl_n") }
                }
            },
            {
                Language.Translate("cdesk_request_lbl"),
                new Dictionary<string, string>
                {
                    { "CTRL + T", Language.Translate("change_status") },
                    { "CTRL + A", Language.Translate("change_solver") },
                    { "CTRL + E", Language.Translate("cdesk_req_completion") }
                }
            }
        };

        private DynamicLayout dynamicLayout;

        /// <summary>
        /// List that CheckHotkey searches for conflicts and serializes back as a whole.
        /// </summary>
        private List<HotkeyJson> hotkeys;

        private CheckBox showTabHeaders;

        public DialogHotkeys()
        {
            Topmost = true;

            Content = dynamicLayout = new DynamicLayout
            {
                Padding = new Padding(25),
                Spacing = new Size(10, 5)
            };

            Title = Language.Translate("settings_hotkeys");

            BackgroundColor = ColorHelper.White;

            showTabHeaders = new CheckBox { Text = Language.Translate("show_tab_headers") };
            // Checked is set before the handler is attached in OnLoad, so the initial value causes
            // no server post.
            showTabHeaders.Checked = PrilatixApp.Config.ShowTabHeaders;
            dynamicLayout.Add(showTabHeaders);

            dynamicLayout.AddCentered(
                new Label
                {
                    Font = FormHelper.PoppinsSemiBold11,
                    Text = Language.Translate("hotkeys"),
                    TextColor = PrilatixColors.DefaultForeground
                },
                new Padding
                {
                    Bottom = 10,
                    Top = 10
                },
                xscale: true,
                yscale: false,
                horizontalCenter: false);

            // For each group: a header label and a space, then one horizontal row per shortcut,
            // with the key text in italics and the description stretching to fill the rest.
            dynamicLayout.BeginVertical();
            foreach (var h in Hotkeys)
            {
                dynamicLayout.AddCentered(
                new Label
                {
                    Font = FormHelper.PoppinsSemiBold,
                    Text = h.Key,
                    TextColor = PrilatixColors.DefaultForeground
                },
                new Padding
                {
                    Bottom = 10,
                    Top = 10
                },
                xscale: false,
                yscale: false,
                horizontalCenter: false);

                dynamicLayout.AddSpace(true, false);

                foreach (var item in h.Value)
                {
                    dynamicLayout.BeginHorizontal();
                    dynamicLayout.AddCentered(
                        new Label
                        {
                            Font = FormHelper.PoppinsItalic,
                            Text = item.Key,
                            TextColor = PrilatixColors.Text1
                        },
                        xscale: false,
                        yscale: false,
                        horizontalCenter: false);

                    dynamicLayout.AddCentered(
                        new Label
                        {
                            Font = FormHelper.PoppinsRegular,
                            Text = item.Value,
                            TextColor = PrilatixColors.DefaultForeground
                        },
                        new Padding { Left = 10 },
                        xscale: true,
                        yscale: false,
                        horizontalCenter: false);
                    dynamicLayout.EndHorizontal();
                }
            }
            dynamicLayout.EndVertical();

            // Filler panel that scales both ways, pushing the rows to the top of the window.
            dynamicLayout.Add(new Panel(), true, true);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            showTabHeaders.CheckedChanged += TrimTabHeaders_CheckedChanged;
        }

        /// <summary>
        /// Handles the CheckedChanged event of the TrimTabHeaders control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        private void TrimTabHeaders_CheckedChanged(object sender, EventArgs e)
        {
            PrilatixApp.Config.ShowTabHeaders = showTabHeaders.Checked.Value;

            // The server value is the inverse of the checkbox: a checked box (show headers) posts
            // false.
            ApiPortal.PostObject<bool>("api/user/mdevice/trimheaders", new Dictionary<string, bool> { { "value", !showTabHeaders.Checked.Value } });
        }

        protected override void OnUnLoad(EventArgs e)
        {
            base.OnUnLoad(e);

            showTabHeaders.CheckedChanged -= TrimTabHeaders_CheckedChanged;
        }

        /// <summary>
        /// загрузка хоткеев (при отсутствии сохраняются значения по умолчанию)
        /// </summary>
        public static List<HotkeyJson> LoadHotkeys()
        {
            // Returns the stored list as-is when setting 17012 exists. Otherwise it builds four
            // Control-based defaults (K, A, S, T), saves them under that id and returns them.
            List<HotkeyJson> json = new List<HotkeyJson>();
            DbSetting dbSetting = PrilatixRepository.GetItem<DbSetting>(17012);
            if (dbSetting == null)
            {
                json.Add(new HotkeyJson
                {
                    hotkey_ref = "cdesk_req_completion",
                    modifier = Keys.Control.ToString(),
                    key = Keys.K.ToString()
                });
                json.Add(new HotkeyJson
                {
                    hotkey_ref = "req_request_solver_lbl",
                    modifier = Keys.Control.ToString(),
                    key = Keys.A.ToString()
                });
                json.Add(new HotkeyJson
                {
                    hotkey_ref = "req_request_status_lbl",
                    modifier = Keys.Control.ToString(),
                    key = Keys.S.ToString()
                });
                json.Add(new HotkeyJson
                {
                    hotkey_ref = "cdesk_default_tags",
                    modifier = Keys.Control.ToString(),
                    key = Keys.T.ToString()
                });

                dbSetting = new DbSetting
                {
                    id = 17012,
                    value = JsonConvert.SerializeObject(json)
                };
                PrilatixRepository.SaveItem<DbSetting>(dbSetting, false, true);
            }
            else
            {
                // Stored JSON is deserialized without merging in the defaults, so entries missing
                // from it stay missing.
                json = JsonConvert.DeserializeObject<List<HotkeyJson>>(dbSetting.value);
            }

            return json;
        }

        /// <summary>
        /// Adds one editable row: a stretching translated label and a fixed-width box showing
        /// "modifier + key". EndBeginHorizontal closes the previous row and opens a new one; if
        /// that call throws, a fresh row is opened instead.
        /// </summary>
        private void AddRow(HotkeyJson item)
        {
            try
            {
                dynamicLayout.EndBeginHorizontal();
            }
            catch
            {
                dynamicLayout.BeginHorizontal();
            }

            dynamicLayout.Add(
                    new Label
                    {
                        Text = Language.Translate(item.hotkey_ref),
                        TextColor = ColorHelper.CdeskDark
                    },
                    true,
                    false
                );

            // The Tag carries hotkey_ref so CheckHotkey can find which entry this box edits.
            TextBox t = new TextBox()
            {
                Text = $"{item.modifier} + {item.key}",
                Tag = item.hotkey_ref,
                Width = 200,
                TextColor = ColorHelper.CdeskOrange
            };

            t.KeyDown += T_KeyDown;

            dynamicLayout.Add(
                t,
                false,
                false
            );

            dynamicLayout.EndHorizontal();
        }

        /// <summary>
        /// Accepts a pressed combination for the box's entry. If another entry already uses it, a
        /// message shows that entry's translated name and nothing changes. Otherwise the matching
        /// entry is updated, the whole list is saved to the setting and the box text is rewritten.
        /// </summary>
        private void CheckHotkey(TextBox textBox, KeyEventArgs e)
        {
            string hotkey_ref = (string)textBox.Tag;
            foreach (HotkeyJson item in hotkeys)
            {
                // Comparison is on enum names. Pressing Ctrl+A in the box for cdesk_req_completion
                // conflicts with the default req_request_solver_lbl entry ("Control", "A").
                if (item.modifier == e.Modifiers.ToString() && item.key == e.Key.ToString() && item.hotkey_ref != hotkey_ref)
                {
                    MessageBox.Show(Language.Translate(item.hotkey_ref));
                    return;
                }
            }

            foreach (HotkeyJson item in hotkeys)
            {
                if (item.hotkey_ref == hotkey_ref)
                {
                    item.key = e.Key.ToString();
                    item.modifier = e.Modifiers.ToString();
                    DbSetting dbSetting = new DbSetting
                    {
                        id = 17012,
                        value = JsonConvert.SerializeObject(hotkeys)
                    };

                    PrilatixRepository.SaveItem<DbSetting>(dbSetting, false, true);

                    textBox.Text = $"{e.Modifiers} + {e.Key}";

                    return;
                }
            }
        }

        /// <summary>
        /// Runs the check once per held modifier, skipping presses of the modifier key alone.
        /// Ctrl+Shift+K therefore passes both the Control and Shift branches and calls CheckHotkey
        /// twice.
        /// </summary>
        private void T_KeyDown(object sender, Eto.Forms.KeyEventArgs e)
        {
            if (e.Alt && e.Key != Keys.Alt && e.Key != Keys.LeftAlt && e.Key != Keys.RightAlt)
            {
                CheckHotkey(sender as TextBox, e);
            }

            if (e.Control && e.Key != Keys.Control && e.Key != Keys.LeftControl && e.Key != Keys.RightControl)
            {
                CheckHotkey(sender as TextBox, e);
            }

            if (e.Application && e.Key != Keys.Application && e.Key != Keys.LeftApplication && e.Key != Keys.RightApplication)
            {
                CheckHotkey(sender as TextBox, e);
            }

            if (e.Shift && e.Key != Keys.Shift && e.Key != Keys.LeftShift && e.Key != Keys.RightShift)
            {
                CheckHotkey(sender as TextBox, e);
            }

            // Marking every key handled keeps typed characters out of the box; its text changes
            // only through CheckHotkey.
            e.Handled = true;
        }

        /// <summary>
        /// Stored form of one hotkey: key and modifier hold Keys names, such as "K" and "Control".
        /// </summary>
        public class HotkeyJson
        {
            public string hotkey_ref { get; set; }

            public string key { get; set; }

            public string modifier { get; set; }
        }
    }
}
