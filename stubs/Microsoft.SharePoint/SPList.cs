// Stand-in for SharePoint's lists, fields and views (see SPSite.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Each list is a list element in the site's XML file, and every read of fields, items or views
    /// loads that file again, so nothing is cached past a call. Each edit loads, changes and saves
    /// the whole file.
    /// </summary>
    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101
    }

    /// <summary>
    /// These members are numbered from 0 here, unlike SharePoint's enum, where Integer is 1 and
    /// Text 2, so a cast to or from int gives other numbers.
    /// </summary>
    public enum SPFieldType
    {
        Integer,
        Text,
        DateTime,
        Counter,
        Boolean,
        URL,
        File
    }

    public enum SPViewScope
    {
        Default,
        Recursive
    }

    public class SPListCollection : IEnumerable
    {
        private SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        private SPList Find(Func<XElement, bool> match, string name)
        {
            XElement list = SPStore.Load(web.File).Elements("list").FirstOrDefault(match);
            if (list == null)
                throw new ArgumentException("List '" + name + "' does not exist at site with URL '" + web.Url + "'.");
            return SPList.Of(web, list);
        }

        public SPList this[string strListName]
        {
            get { return Find(l => string.Equals((string)l.Attribute("title"), strListName, StringComparison.OrdinalIgnoreCase), strListName); }
        }

        public SPList this[Guid uniqueID]
        {
            get { return Find(l => new Guid((string)l.Attribute("id")) == uniqueID, uniqueID.ToString()); }
        }

        // A new list has the fields ID, Title and Created; a library also FileLeafRef.
        public Guid Add(string strTitle, string strDescription, SPListTemplateType templateType)
        {
            Guid id = Guid.NewGuid();
            XElement list = new XElement("list", new XAttribute("id", id), new XAttribute("title", strTitle),
                new XAttribute("description", strDescription), new XAttribute("template", (int)templateType),
                new XAttribute("quicklaunch", true), new XAttribute("nextid", 1), new XAttribute("view", ""),
                SPField.Element("ID", "ID", SPFieldType.Counter), SPField.Element("Title", "Title", SPFieldType.Text),
                SPField.Element("Created", "Created", SPFieldType.DateTime));
            if (templateType == SPListTemplateType.DocumentLibrary)
                list.Add(SPField.Element("FileLeafRef", "Name", SPFieldType.File));
            SPStore.Edit(web.File, site => site.Add(list));
            return id;
        }

        public IEnumerator GetEnumerator()
        {
            return SPStore.Load(web.File).Elements("list").Select(l => SPList.Of(web, l)).GetEnumerator();
        }
    }

    public class SPList
    {
        internal SPWeb ParentWeb;
        internal XElement Data;

        internal static SPList Of(SPWeb web, XElement data)
        {
            SPList list = (int)data.Attribute("template") == (int)SPListTemplateType.DocumentLibrary ? new SPDocumentLibrary() : new SPList();
            list.ParentWeb = web;
            list.Data = data;
            list.OnQuickLaunch = (bool)data.Attribute("quicklaunch");
            return list;
        }

        // This list's element in a site's element.
        private XElement In(XElement site)
        {
            return site.Elements("list").First(l => (string)l.Attribute("id") == ID.ToString());
        }

        // Runs a change on this list's element in the stored site.
        internal void Edit(Action<XElement> change)
        {
            SPStore.Edit(ParentWeb.File, site => change(In(site)));
        }

        internal XElement Stored
        {
            get { return In(SPStore.Load(ParentWeb.File)); }
        }

        public Guid ID
        {
            get { return new Guid((string)Data.Attribute("id")); }
        }

        public string Title
        {
            get { return (string)Data.Attribute("title"); }
        }

        public bool OnQuickLaunch { get; set; }

        internal string RootFolderUrl
        {
            get { return this is SPDocumentLibrary ? "/" + Title : "/Lists/" + Title; }
        }

        public string DefaultViewUrl
        {
            get { return RootFolderUrl + (this is SPDocumentLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx"); }
        }

        public SPFieldCollection Fields
        {
            get { return FieldsOf(Stored); }
        }

        private SPFieldCollection FieldsOf(XElement stored)
        {
            return new SPFieldCollection(this, stored.Elements("field").Select(f => SPField.Of(this, f)).ToList());
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, ReadItems()); }
        }

        public int ItemCount
        {
            get { return Stored.Elements("item").Count(); }
        }

        public SPView DefaultView
        {
            get { return new SPView(this); }
        }

        internal List<SPListItem> ReadItems()
        {
            XElement stored = Stored;
            SPFieldCollection fields = FieldsOf(stored);
            return stored.Elements("item").Select(i => new SPListItem(this, fields, fields.Cast<SPField>().Where(f => i.Attribute(f.InternalName) != null)
                .ToDictionary(f => f.InternalName, f => SPField.Parse(f.Type, (string)i.Attribute(f.InternalName))))).ToList();
        }

        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(this, SPQuery.Run(query.Query, ReadItems()));
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem item = ReadItems().FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return item;
        }

        /// <summary>
        /// Only OnQuickLaunch is written back, while SharePoint's SPList.Update saves every changed
        /// list property.
        /// </summary>
        public void Update()
        {
            Edit(l => l.SetAttributeValue("quicklaunch", OnQuickLaunch));
        }
    }

    public class SPDocumentLibrary : SPList
    {
    }

    public class SPField
    {
        private SPList list;

        internal static XElement Element(string internalName, string title, SPFieldType type)
        {
            return new XElement("field", new XAttribute("name", internalName), new XAttribute("title", title), new XAttribute("type", type));
        }

        internal static SPField Of(SPList list, XElement data)
        {
            SPFieldType type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)data.Attribute("type"));
            SPField field = type == SPFieldType.Text ? new SPFieldText() : new SPField();
            field.list = list;
            field.InternalName = (string)data.Attribute("name");
            field.Title = (string)data.Attribute("title");
            field.Type = type;
            return field;
        }

        // A value as the field's type holds it; "" is no value for all but text.
        internal static object Convert(SPFieldType type, object value)
        {
            if (value == null || (value as string == "" && type != SPFieldType.Text && type != SPFieldType.URL))
                return null;
            switch (type)
            {
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                    return System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
                case SPFieldType.Boolean:
                    if (value is string)
                        return (string)value == "1" || string.Equals((string)value, "true", StringComparison.OrdinalIgnoreCase);
                    return System.Convert.ToBoolean(value);
                case SPFieldType.DateTime:
                    return System.Convert.ToDateTime(value);
                default:
                    return System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        internal static string Format(object value)
        {
            return value is DateTime ? XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind)
                : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static object Parse(SPFieldType type, string text)
        {
            return type == SPFieldType.DateTime ? XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind) : Convert(type, text);
        }

        public string InternalName { get; private set; }
        public string Title { get; set; }
        public SPFieldType Type { get; private set; }

        /// <summary>
        /// Always false in this stub, while SharePoint reports the field's own Hidden setting.
        /// </summary>
        public bool Hidden
        {
            get { return false; }
        }

        public bool ReadOnlyField
        {
            get { return Type == SPFieldType.Counter || InternalName == "Created"; }
        }

        /// <summary>
        /// Only the title is saved, unlike SharePoint, which also saves the field's other changed
        /// settings.
        /// </summary>
        public void Update()
        {
            list.Edit(l => l.Elements("field").First(f => (string)f.Attribute("name") == InternalName).SetAttributeValue("title", Title));
        }
    }

    public class SPFieldText : SPField
    {
    }

    public class SPFieldCollection : IEnumerable
    {
        private SPList list;
        private List<SPField> fields;

        internal SPFieldCollection(SPList list, List<SPField> fields)
        {
            this.list = list;
            this.fields = fields;
        }

        // The field of a display title or an internal name, or null.
        internal SPField Find(string name)
        {
            return fields.FirstOrDefault(f => f.Title == name) ?? fields.FirstOrDefault(f => f.InternalName == name);
        }

        public bool ContainsField(string fieldName)
        {
            return Find(fieldName) != null;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = fields.FirstOrDefault(f => f.InternalName == strName);
            if (field == null)
                throw new ArgumentException("Value does not fall within the expected range.");
            return field;
        }

        // The internal name writes a space as _x0020_.
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            // bRequired is ignored here, while SharePoint makes such a field required.
            string name = XmlConvert.EncodeLocalName(strDisplayName);
            list.Edit(l => l.Add(SPField.Element(name, strDisplayName, type)));
            return name;
        }

        public IEnumerator GetEnumerator()
        {
            return fields.GetEnumerator();
        }
    }

    public class SPView
    {
        private SPList list;

        internal SPView(SPList list)
        {
            this.list = list;
            ViewFields = new SPViewFieldCollection();
            foreach (string name in ((string)list.Stored.Attribute("view")).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                ViewFields.Add(name);
        }

        public SPViewFieldCollection ViewFields { get; private set; }

        public void Update()
        {
            list.Edit(l => l.SetAttributeValue("view", string.Join(",", ViewFields.Names)));
        }
    }

    public class SPViewFieldCollection
    {
        internal List<string> Names = new List<string>();

        public void Add(string strField)
        {
            Names.Add(strField);
        }
    }
}
