/*
 * Platform services for the desktop app: opening and closing dropdowns, fonts, icons, control
 * sizes and positions, opening files, screenshots, notifications, update checks, and running
 * actions on the UI dispatcher at a chosen priority. It also holds the gRPC form server and tray
 * client, the autostart flag, the version string and the current Platform value.
 */
using RenlaVio.gRPC;
using Eto.Drawing;
using Eto.Forms;
using System;

namespace RenlaVio
{
    /// <summary>
    /// Windows is 0, so a Platform field that is never set reads as Windows.
    /// </summary>
    public enum Platform
    {
        Windows = 0,
        Mac = 1,
        Android = 2,
        GTK = 3
    }

    public interface IPrilatixApplication
    {
        /// <summary>
        /// Priorities carry explicit numbers that do not follow declared order, from Send at 10
        /// down to AppIdle at 2, so callers must compare them by value and not by position.
        /// </summary>
        public enum DispatcherPriority
        {
            Send = 10,
            Background = 4,
            AppIdle = 2,
            Normal = 9,
            DataBind = 8,
            Loaded = 6,
            Render = 7,
            Input = 5
        }

        bool Autostartup { get; set; }

        GrpcFormServer FormServer { get; set; }

        string FroalaPath { get; }

        Platform GetPlatform { get; }

        bool HasInternetConnection { get; }

        bool ShowDockIcon { set; }

        GrpcTrayClient TrayClient { get; set; }

        string Version { get; }

        void CloseDropdown(ComboBox comboBox);

        string ConvertUrlFromPasteboard(string url);

        void FreeUnmanagedMemory(bool collectGC);

        FontFamily GetFontFamily(string name);

        Image GetIcon(string path);

        int GetWidth(Control control);

        int GetHeight(Control control);

        void CheckForUpdates();

        void CheckForUpdatesSilent();

        bool IsDropdownOpen(ComboBox comboBox);

        void OpenDatabasePath();

        void OpenDropdown(ComboBox comboBox);

        void OpenFile(string path);

        void RunOnBakcgroundUI(Action action);

        void RunDispatcherPriority(Action action, DispatcherPriority priority);

        void ShowFile(string path);

        void TakeScreenshot(Control control, string path);

        void StartService();

        Point GetPositionInControl(Control control1, Control control2);

        Point GetPositionOnScreen(Control control1);

        void ShowNotification(string title, string content, string refType, string id, int adminId);

        Uri[] CheckOutlookDropMsg(object obj);

        void DisableDispatcher(Action action);
    }
}
