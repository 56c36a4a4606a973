// Stand-in for SharePoint's part in item events: it does for one list or item what a user does in
// SharePoint's own pages, and fires the receivers that the deployed features' elements.xml register
// for the list's template, loading their assembly from the web application's bin. It lives in
// <farm>/12/bin beside stsadm.exe and runs in the farm folder.
//   EventHost.exe WEBURL createlist TITLE generic|library [FIELD...]
//   EventHost.exe WEBURL additem LIST TITLE [FIELD=VALUE...]
//   EventHost.exe WEBURL upload LIBRARY FILENAME [FIELD=VALUE...]
//   EventHost.exe WEBURL edit LIST ID FIELD=VALUE...
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.SharePoint;

class EventHost
{
    static string hive = Path.GetDirectoryName(Path.GetDirectoryName(typeof(EventHost).Assembly.Location.Replace('\\', '/')));

    static int Main(string[] args)
    {
        try
        {
            SPSite site = new SPSite(args[0]);
            SPWeb web = site.OpenWeb();
            if (args[1] == "createlist")
            {
                Guid id = web.Lists.Add(args[2], "", args[3] == "library" ? SPListTemplateType.DocumentLibrary : SPListTemplateType.GenericList);
                foreach (string field in args.Skip(4))
                    web.Lists[id].Fields.Add(field, SPFieldType.Text, false);
                Console.WriteLine("Created " + web.Lists[id].DefaultViewUrl);
                return 0;
            }
            SPList list = web.Lists[args[2]];
            SPItemEventProperties properties = new SPItemEventProperties();
            properties.WebUrl = web.Url;
            properties.SiteId = site.ID;
            properties.ListId = list.ID;
            properties.ListTitle = list.Title;
            properties.AfterUrl = "";
            SPListItem item;
            if (args[1] == "edit")
            {
                item = list.GetItemById(Convert.ToInt32(args[3]));
                foreach (SPField field in list.Fields)
                    properties.BeforeProperties[field.InternalName] = item[field.InternalName];
            }
            else
            {
                item = list.Items.Add();
                properties.AfterProperties[args[1] == "upload" ? "FileLeafRef" : "Title"] = args[3];
            }
            if (list is SPDocumentLibrary)
                properties.AfterUrl = list.Title + "/" + (args[1] == "upload" ? args[3] : item["FileLeafRef"]);
            foreach (string pair in args.Skip(4))
            {
                string name = pair.Substring(0, pair.IndexOf('='));
                SPField field = list.Fields.Cast<SPField>().First(f => f.Title == name || f.InternalName == name);
                properties.AfterProperties[field.InternalName] = pair.Substring(pair.IndexOf('=') + 1);
            }

            Fire(list, args[1] == "edit" ? "ItemUpdating" : "ItemAdding", properties);
            foreach (DictionaryEntry value in properties.AfterProperties)
                item[(string)value.Key] = value.Value;
            item.Update();
            properties.ListItem = list.GetItemById(item.ID);
            Fire(list, args[1] == "edit" ? "ItemUpdated" : "ItemAdded", properties);

            item = list.GetItemById(item.ID);
            foreach (SPField field in list.Fields)
                Console.WriteLine(field.Title + ": " + item[field.InternalName]);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    // Runs the event on a new instance of each receiver registered for it, with the registration's Data.
    static void Fire(SPList list, string type, SPItemEventProperties properties)
    {
        string template = list is SPDocumentLibrary ? "101" : "100";
        foreach (string elements in Directory.GetFiles(Path.Combine(hive, "TEMPLATE", "FEATURES"), "elements.xml", SearchOption.AllDirectories))
        {
            XNamespace sp = "http://schemas.microsoft.com/sharepoint/";
            foreach (XElement receiver in XElement.Load(elements).Elements(sp + "Receivers")
                .Where(r => (string)r.Attribute("ListTemplateId") == template).Elements(sp + "Receiver")
                .Where(r => (string)r.Element(sp + "Type") == type))
            {
                string assembly = ((string)receiver.Element(sp + "Assembly")).Split(',')[0];
                Assembly loaded = Assembly.LoadFrom(Path.Combine(hive, "..", "wwwroot", "bin", assembly + ".dll"));
                SPItemEventReceiver instance = (SPItemEventReceiver)loaded.CreateInstance((string)receiver.Element(sp + "Class"));
                properties.ReceiverData = (string)receiver.Element(sp + "Data") ?? "";
                typeof(SPItemEventReceiver).GetMethod(type).Invoke(instance, new object[] { properties });
            }
        }
    }
}
