/*
 * Base class for task panes that host a Vue browser. SetupTaskPaneBrowser hooks a browser so that,
 * once its setup completes, a script is registered that posts a taskPaneClicked message on every
 * mousedown in each document it creates. Incoming messages with that string key raise the static
 * TaskPanedClick event with a null sender. Any listener can therefore react to a click in any
 * hooked pane without knowing which pane it was.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autofac;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace TalmeVio.Excel.UserInterface.Vue.Controls.Excel.TaskPanes;

public class TaskPaneControl : UserControl
{
    protected void SetupTaskPaneBrowser(VueBrowser vuebrowser)
    {

        vuebrowser.BrowserSetupComplete += BrowserSetupComplete;
        vuebrowser.WebMessageReceived += WebMessageReceived;
    }

    private void BrowserSetupComplete(object? sender, EventArgsWithReturnValue<Task> e)
    {
        VueBrowser vue = (VueBrowser)sender;

        string script = @"document.addEventListener('mousedown', function (event)
{
    let jsonObject =
    {
        Key: 'taskPaneClicked'
    };
    window.chrome.webview.postMessage(jsonObject);
});";
        // The registration task is handed back through the event arguments to the code that raised
        // the event.
        e.Value = vue.Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);
    }

    private void WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        JObject jobj = JObject.Parse(e.WebMessageAsJson);

        // Messages with no Key, with a Key that is not a string, or with an unknown key are
        // ignored.
        if (jobj.TryGetValue("Key", out JToken key))
        {
            if (key.Type == JTokenType.String)
            {
                string keyString = (string)key;
                switch (keyString)
                {
                    case "taskPaneClicked":
                        OnTaskPanedClick();
                        break;
                }
            }
        }
    }


    public static event EventHandler TaskPanedClick;

    private static void OnTaskPanedClick()
    {
        TaskPanedClick?.Invoke(null, EventArgs.Empty);
    }
}
