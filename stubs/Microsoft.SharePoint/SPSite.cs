// Stand-in for SharePoint's object model (Microsoft.SharePoint.dll), which no registry serves.
// Only the members that the solution and the event host call. Each site collection is kept in
// one XML file under <farm>/content, where the farm is the folder that SP_FARM names, or else
// the working folder, so that the web server, the event host and the tests see the same lists.
using System;
using System.IO;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class SPStore
    {
        internal static string Folder
        {
            get
            {
                string farm = Environment.GetEnvironmentVariable("SP_FARM");
                return Path.Combine(string.IsNullOrEmpty(farm) ? Environment.CurrentDirectory : farm, "content");
            }
        }

        internal static XElement Load(string file)
        {
            return XElement.Load(file);
        }

        internal static void Edit(string file, Action<XElement> change)
        {
            XElement site = Load(file);
            change(site);
            site.Save(file);
        }
    }

    public class SPSite : IDisposable
    {
        internal string File;

        // Opens the site collection of the URL's scheme, host and port; the first open creates it.
        public SPSite(string url)
        {
            Uri uri = new Uri(url);
            Url = uri.Scheme + "://" + uri.Authority;
            File = Path.Combine(SPStore.Folder, uri.Scheme + "_" + uri.Host + "_" + uri.Port + ".xml");
            if (!System.IO.File.Exists(File))
            {
                Directory.CreateDirectory(SPStore.Folder);
                new XElement("site", new XAttribute("id", Guid.NewGuid()), new XAttribute("url", Url)).Save(File);
            }
            ID = new Guid((string)SPStore.Load(File).Attribute("id"));
        }

        public SPSite(Guid id)
        {
            foreach (string file in Directory.GetFiles(SPStore.Folder, "*.xml"))
            {
                XElement site = SPStore.Load(file);
                if (new Guid((string)site.Attribute("id")) == id)
                {
                    File = file;
                    ID = id;
                    Url = (string)site.Attribute("url");
                    return;
                }
            }
            throw new FileNotFoundException("No site collection with ID " + id);
        }

        public string Url { get; private set; }
        public Guid ID { get; private set; }
        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb RootWeb
        {
            get { return new SPWeb(this); }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        public string MakeFullUrl(string strUrl)
        {
            return Url + strUrl;
        }

        internal bool Closed;

        public void Dispose()
        {
            Closed = true;
        }
    }

    public class SPWeb : IDisposable
    {
        internal SPSite Site;

        internal SPWeb(SPSite site)
        {
            Site = site;
        }

        public string Url
        {
            get { return Site.Url; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPRegionalSettings RegionalSettings
        {
            get { return new SPRegionalSettings(); }
        }

        // The list whose folder holds the URL (absolute or server-relative).
        public SPList GetList(string strUrl)
        {
            string path = Uri.UnescapeDataString(strUrl.Contains("://") ? new Uri(strUrl).AbsolutePath : strUrl).TrimEnd('/');
            foreach (SPList list in Lists)
            {
                string root = list.RootFolderUrl;
                if (path.Equals(root, StringComparison.OrdinalIgnoreCase) || path.StartsWith(root + "/", StringComparison.OrdinalIgnoreCase))
                    return list;
            }
            throw new FileNotFoundException("No list at " + strUrl);
        }

        private bool closed;

        // The site's file, which the web's lists read and write; a web that was disposed, or whose
        // site was, can't be used any more.
        internal string File
        {
            get
            {
                if (closed || Site.Closed)
                    throw new InvalidOperationException("Trying to use an SPWeb object that has been closed or disposed and is no longer valid.");
                return Site.File;
            }
        }

        public void Dispose()
        {
            closed = true;
        }
    }

    public class SPRegionalSettings
    {
        // The stand-in's sites are left-to-right.
        public bool IsRightToLeft
        {
            get { return false; }
        }
    }

    public class SPContext
    {
        // The site collection and web of the request's URL, one pair for the whole request.
        public static SPContext Current
        {
            get
            {
                SPContext context = (SPContext)HttpContext.Current.Items["SPContext"];
                if (context == null)
                    HttpContext.Current.Items["SPContext"] = context = new SPContext();
                return context;
            }
        }

        private SPContext()
        {
            Site = new SPSite(HttpContext.Current.Request.Url.ToString());
            Web = Site.RootWeb;
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }
}
