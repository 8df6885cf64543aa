using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GalteZa
{
    /// <summary>
    /// Exposed to JavaScript as window.qualefenBridge
    /// </summary>
    [ComVisible(true)]
    public class JsBridge
    {
        private readonly Config    _cfg;
        private readonly SystemInfo _si;
        private readonly MainForm  _form;

        public JsBridge(Config cfg, SystemInfo si, MainForm form)
        {
            _cfg  = cfg;
            _si   = si;
            _form = form;
        }

        // JS calls: window.qualefenBridge.open_settings()
        public void open_settings()
        {
            // Host object calls arrive off the UI thread, so the settings dialog is posted to the
            // form's thread.
            _form.BeginInvoke(new Action(() => _form.OpenSettings()));
        }

        // JS calls: window.qualefenBridge.show_notification(title, body)
        public void show_notification(string title, string body)
        {
            // Runs on the thread pool so the synchronous JS call returns at once; its result and
            // any exception are discarded.
            _ = Task.Run(() => NotificationHelper.Send(title, body));
        }

        // JS calls: window.qualefenBridge.open_remote_tool('rustdesk'|'anydesk'|'dorsandesk')
        public void open_remote_tool(string key)
        {
            // The key comes straight from page script and is passed on to
            // RemoteToolsHelper.OpenTool unchecked.
            _ = Task.Run(() => RemoteToolsHelper.OpenTool(key));
        }
    }
}
