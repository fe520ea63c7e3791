/*
 * Copies text to the clipboard, retrying WPF's clipboard and then falling back to WinForms, and
 * reports the last error as text.
 */
using System;
using System.Threading;
using System.Windows;

namespace Cfg730.App.Services
{
    public static class ClipboardService
    {
        public static bool TryCopy(string text, out string? error)
        {
            error = null;
            // Null or empty text fails at once without touching the clipboard.
            if (string.IsNullOrEmpty(text)) { error = "内容为空"; return false; }
            Exception? last = null;
            // WPF 剪贴板竞争时容易一次失败，重试几次
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    // Passing true keeps the data on the clipboard after the application exits.
                    System.Windows.Clipboard.SetDataObject(new System.Windows.DataObject(System.Windows.DataFormats.UnicodeText, text), true);
                    return true;
                }
                catch (Exception ex)
                {
                    last = ex;
                    // With 8 attempts and 60 ms pauses, WPF tries take up to about 480 ms of sleep
                    // before the fallback.
                    System.Threading.Thread.Sleep(60);
                }
            }
            // 兜底：WinForms
            try { System.Windows.Forms.Clipboard.SetText(text); return true; }
            catch (Exception ex) { last = ex; }
            // The error names the type and message of the last exception, which comes from
            // WinForms if that also failed.
            error = last == null ? "未知原因" : last.GetType().Name + "：" + last.Message;
            return false;
        }
    }
}
