/*
 * Two helpers. TreeViewState records, by caption, which nodes of an OLAP tree are expanded, and
 * after the tree is rebuilt walks the new nodes to expand those with matching captions.
 * WebFormsAuthenticationSession probes a url without following redirects to decide whether an
 * interactive login dialog is needed. When the dialog runs, it stores the auth code as cookies in
 * a static property shared by all instances and reuses it on later requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using TalmeVio.Controller;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.Forms;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.Utility
{
    /// <summary>
    /// Maintains the state of a tree view, so that when the tree is loaded we can determine
    /// what was expanded before and reload the tree to that state.
    /// </summary>
    public class TreeViewState<T> where T : OlapTree
    {
        /// <summary>
        /// One entry per expanded top-level node, each holding its own expanded descendants; only
        /// captions are kept, so the snapshot applies to new node objects.
        /// </summary>
        private readonly List<ExpandedNode> _expandedChildren;

        public static TreeViewState<T> GetCurrentState(OlapTreeViewModel<T> treeView)
        {
            return new TreeViewState<T>(treeView);
        }

        private TreeViewState(OlapTreeViewModel<T> treeView)
        {
            _expandedChildren = ExpandedNode.GetExpandedChildren(treeView.Children);
        }

        public void ResetState(OlapTreeViewModel<T> treeView)
        {
            // Snapshot entries are in original child order, so each search resumes from the
            // previous match: children A,B,C with snapshot [B,C] find B starting at A, then C
            // starting at B.
            var children = treeView.Children.OfType<OlapNodeViewModel>().ToList();
            var first = children.FirstOrDefault();
            if (first == null)
                return;

            foreach (var c in _expandedChildren)
                first = c.ExpandAndRecurse(first, n => GetNextNode(n, children));
        }

        private static OlapNodeViewModel GetNextNode(OlapNodeViewModel from, IList<OlapNodeViewModel> siblings)
        {
            // The loop stops before the last sibling, so the last node, or one not in the list,
            // yields null and ends the walk.
            for (var i = 0; i < siblings.Count - 1; i++)
            {
                if (@from == siblings[i])
                    return siblings[i + 1];
            }

            return null;
        }

        private class ExpandedNode
        {
            private readonly string _caption;
            private readonly List<ExpandedNode> _expandedChildren;

            public ExpandedNode(OlapNodeViewModel node)
            {
                _caption = node.Caption;
                _expandedChildren = GetExpandedChildren(node.Children);
            }

            /// <summary>
            /// Expand if the node caption is at this level and recurse through it's children, if
            /// we find a match and it the node is expanded use the recursion to expand the children.
            /// If the capion we are looking for is at a higher level, use the 
            /// getNextNode to move to the next node.
            /// </summary>
            public OlapNodeViewModel ExpandAndRecurse(OlapNodeViewModel startNode, Func<OlapNodeViewModel, OlapNodeViewModel> getNextNode)
            {
                // Only the first node with a matching caption is expanded; duplicate captions at
                // one level after it are not visited.
                for (var node = startNode; node != null; node = getNextNode(node))
                {
                    if (node.Caption != _caption)
                        continue;

                    // The children are read right after this, so they are loaded before the node
                    // is expanded.
                    node.LoadChildren();
                    node.IsExpanded = true;

                    var children = node.Children.OfType<OlapNodeViewModel>().ToList();
                    // Holds the search start for each nested entry, using the same forward scan as
                    // ResetState.
                    var last = children.FirstOrDefault();

                    // Nothing below to restore, but the node itself stays expanded.
                    if (last == null)
                        return node;

                    foreach (var e in _expandedChildren)
                        last = e.ExpandAndRecurse(last, n => GetNextNode(n, children));

                    return node;
                }

                // No match leaves the caller's position unchanged, so the next entry searches from
                // the same start.
                return startNode;
            }

            /// <summary>
            /// Collapsed nodes are dropped with their whole subtree, even if deeper nodes were
            /// expanded.
            /// </summary>
            public static List<ExpandedNode> GetExpandedChildren(IEnumerable<ListItemViewModelBase> nodes)
            {
                return nodes.OfType<OlapNodeViewModel>()
                    .Where(n => n.IsExpanded)
                    .Select(n => new ExpandedNode(n))
                    .ToList();
            }
        }
    }

    public class WebFormsAuthenticationSession : IWebFormsAuthentication
    {
        public string CheckForFormsAuth(string url, bool clearCookies = false, string requiredHeader = null)
        {
            string location;

            try
            {
                if (clearCookies)
                    ClearCookies();

                var request = (HttpWebRequest) WebRequest.Create(url);
                // Redirects are not followed so the first response's Location header is visible;
                // any Location triggers the login dialog.
                request.AllowAutoRedirect = false;
                if (AccessorBase.ProxySendTimeout != null)
                    request.Timeout = AccessorBase.ProxySendTimeout.Value*1000;

                if (!string.IsNullOrEmpty(LastCookies))
                    request.Headers[HttpRequestHeader.Cookie] = LastCookies;

                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    location = response.GetResponseHeader("Location");
                    // A response lacking the required header is treated as needing login at the
                    // url itself.
                    if (!string.IsNullOrEmpty(requiredHeader) && response.GetResponseHeader(requiredHeader).IsNullOrEmpty())
                        location = url;
                }
            }
            catch (WebException ex)
            {
                // Error status codes surface as WebException; only a WWW-Authenticate header can
                // lead to the dialog from here.
                var wwwAuthHeader = ex.Response?.Headers["WWW-Authenticate"];

                if (!string.IsNullOrEmpty(wwwAuthHeader))
                {
                    location = "";
                    try
                    {
                        var authenticateHeader = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(wwwAuthHeader);

                        // Always allow direct redirection to the proxy url.
                        var authUrl =
                            authenticateHeader.Parameter?.Split(' ')
                                .FirstOrDefault(kv => kv.StartsWith("authorization_uri", StringComparison.InvariantCultureIgnoreCase));
                        // The parameter is split on spaces, the authorization_uri token is split
                        // at '=', and its value has quotes trimmed before the prefix check.
                        if (authUrl != null && authUrl.Contains("=")
                            && authUrl.Split('=')[1].Trim('"').StartsWith("https://login.windows.net", StringComparison.InvariantCultureIgnoreCase))
                        {
                            location = url;
                        }

                        // Otherwise - try and get the authorization url from the header.
                        if (string.IsNullOrEmpty(location)
                            && authenticateHeader.Parameter?.StartsWith("realm=", StringComparison.InvariantCultureIgnoreCase) == true
                            && authenticateHeader.Scheme?.ToLower() != "basic" // if we don't skip this, the plugin will attempt to get its own auth url, by passing the bearer token to the credentials URL service
                            )
                        {
                            // A parameter of realm="abc" gives location abc.
                            location = authenticateHeader.Parameter.Split('=')[1].Trim('"');
                        }
                    }
                    catch (FormatException)
                    {
                    }
                }
                else
                {
                    location = "";
                }

            }
            catch (Exception)
            {
                // Any other failure skips the dialog and returns the stored cookies unchanged.
                location = "";
            }

            var cookieHeader = LastCookies;

            if (!string.IsNullOrEmpty(location))
            {
                // The dialog runs on the UI dispatcher thread, directly if already there,
                // otherwise through a blocking Invoke; its auth code becomes both LastCookies and
                // the return value.
                var result = Application.Current.Dispatcher.Thread == Thread.CurrentThread
                                 ? FormExtensions.ShowDialog<IWebAuthentication>(f =>
                                     {
                                         f.AuthType = WebAuthenticationTypes.Gui;
                                         f.Endpoint = url;
                                         f.RequiredHeader = requiredHeader;
                                     }, f => LastCookies = cookieHeader = f.AuthCode)
                                 : Application.Current.Dispatcher.Invoke(() => FormExtensions.ShowDialog<IWebAuthentication>(f =>
                                 {
                                     f.AuthType = WebAuthenticationTypes.Gui;
                                     f.Endpoint = url;
                                     f.RequiredHeader = requiredHeader;
                                 }, f => LastCookies = cookieHeader = f.AuthCode));

                // A false result throws; any other result returns cookieHeader, which is the auth
                // code only if the completion callback ran and otherwise the cookies held before
                // the call.
                if (result == false)
                    throw new UserCancelledOperationException("Login cancelled by user.");
            }

            return cookieHeader;
        }

        /// <summary>
        /// Static, so every instance on every thread shares and overwrites the same cookies.
        /// </summary>
        public static string LastCookies { get; set; }

        public void ClearCookies()
        {
            // An empty value stops the Cookie header from being sent on the next request.
            LastCookies = "";
        }
    }

}
