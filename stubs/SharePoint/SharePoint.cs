// Stand-in for the SharePoint 2007 object model (Microsoft.SharePoint.dll): SharePoint is the host and is
// not rebuilt here. Only the members that csCopyControl calls, over a content folder that the site's
// web.config names in its appSetting "ContentFolder": a folder holding a file ".web" (whose text is the
// web's language id) is a web, any other folder in a web is a document library or a folder in one, and
// files are documents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint
{
    public class SPContext
    {
        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        // one per request: the site is the request's scheme, host and port; the web stands before /_layouts/
        // in its path. The host owns both, so a disposed site is no use to the rest of the request.
        public static SPContext Current
        {
            get
            {
                HttpRequest request = HttpContext.Current.Request;
                SPContext context = (SPContext)HttpContext.Current.Items[typeof(SPContext)];
                if (context != null)
                    return context;
                context = new SPContext();
                context.Site = new SPSite(request.Url.GetLeftPart(UriPartial.Authority));
                context.Web = context.Site.OpenWeb(request.RawUrl.Substring(0, Math.Max(request.RawUrl.IndexOf("/_layouts/"), 0)));
                HttpContext.Current.Items[typeof(SPContext)] = context;
                return context;
            }
        }
    }

    public class SPSite : IDisposable
    {
        internal readonly string Root = HostingEnvironment.MapPath(WebConfigurationManager.AppSettings["ContentFolder"]);

        public SPSite(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        private bool disposed;

        // a server-relative or site-relative URL; the site is the server's root
        public SPWeb OpenWeb(string url)
        {
            if (disposed)
                throw new ObjectDisposedException("SPSite");
            return new SPWeb(this, ("/" + url.Trim('/')).TrimEnd('/'));
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    public class SPWeb : IDisposable
    {
        internal readonly SPSite Site;
        internal readonly string ServerRelativeUrl;
        internal readonly string Folder;

        internal SPWeb(SPSite site, string serverRelativeUrl)
        {
            Site = site;
            ServerRelativeUrl = serverRelativeUrl;
            Folder = site.Root + serverRelativeUrl;
        }

        public bool Exists { get { return IsWeb(Folder); } }

        internal static bool IsWeb(string folder)
        {
            return File.Exists(Path.Combine(folder, ".web"));
        }

        public uint Language { get { return uint.Parse(File.ReadAllText(Path.Combine(Folder, ".web")).Trim()); } }

        public string Url { get { return Site.Url + ServerRelativeUrl; } }

        public SPFileCollection Files { get { return new SPFileCollection(this); } }

        // a web-relative URL
        public SPFile GetFile(string url)
        {
            return new SPFile(Path.Combine(Folder, url));
        }

        public void Dispose()
        {
        }
    }

    public class SPFile
    {
        private readonly string path;

        internal SPFile(string path)
        {
            this.path = path;
        }

        // a content folder keeps no properties beside a document
        public Hashtable Properties { get { return new Hashtable(); } }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(File.ReadAllBytes(path));
        }

        public void Delete()
        {
            File.Delete(path);
        }
    }

    public class SPFileCollection
    {
        private readonly SPWeb web;

        internal SPFileCollection(SPWeb web)
        {
            this.web = web;
        }

        // a server-relative or web-relative URL; the document's folder must exist
        public SPFile Add(string url, Stream file, Hashtable properties, bool overwrite)
        {
            string path = url.StartsWith("/") ? web.Site.Root + url : Path.Combine(web.Folder, url);
            using (FileStream target = new FileStream(path, overwrite ? FileMode.Create : FileMode.CreateNew))
                file.CopyTo(target);
            return new SPFile(path);
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public class SPUtility
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class WebPartPage
    {
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public class SPNavigationManager : Control
    {
        public string ContainedControl { get; set; }
    }

    public class SPTreeView : TreeView
    {
    }

    // RootContextObject "Web": the current web, its subwebs and its document libraries; a library's
    // folders are not shown (ShowListChildren false)
    public class SPHierarchyDataSourceControl : HierarchicalDataSourceControl
    {
        public string RootContextObject { get; set; }
        public bool IncludeDiscussionFolders { get; set; }
        public bool ShowListChildren { get; set; }

        protected override HierarchicalDataSourceView GetHierarchicalView(string viewPath)
        {
            SPWeb web = SPContext.Current.Web;
            return new View(new Node(web.Folder, web.ServerRelativeUrl, true));
        }

        private class View : HierarchicalDataSourceView
        {
            private readonly Node root;

            public View(Node root)
            {
                this.root = root;
            }

            public override IHierarchicalEnumerable Select()
            {
                return new Nodes { root };
            }
        }

        private class Nodes : List<Node>, IHierarchicalEnumerable
        {
            public IHierarchyData GetHierarchyData(object enumeratedItem)
            {
                return (IHierarchyData)enumeratedItem;
            }
        }

        private class Node : IHierarchyData, INavigateUIData
        {
            private readonly string folder;
            private readonly string url;
            private readonly bool web;

            public Node(string folder, string url, bool web)
            {
                this.folder = folder;
                this.url = url == "" ? "/" : url;
                this.web = web;
            }

            private string[] Folders()
            {
                string[] folders = web ? Directory.GetDirectories(folder) : new string[0];
                Array.Sort(folders, StringComparer.Ordinal);
                return folders;
            }

            public IHierarchicalEnumerable GetChildren()
            {
                Nodes nodes = new Nodes();
                foreach (string child in Folders())
                    nodes.Add(new Node(child, url.TrimEnd('/') + "/" + Path.GetFileName(child), SPWeb.IsWeb(child)));
                return nodes;
            }

            public IHierarchyData GetParent() { return null; }
            public bool HasChildren { get { return Folders().Length > 0; } }
            public object Item { get { return this; } }
            string IHierarchyData.Path { get { return url; } }
            public string Type { get { return web ? "Web" : "List"; } }
            public string Name { get { return Path.GetFileName(folder); } }
            public string NavigateUrl { get { return url; } }
            public string Value { get { return url; } }
            public string Description { get { return Name; } }
            public override string ToString() { return Name; }
        }
    }
}
