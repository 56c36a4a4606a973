// Stand-in for SharePoint's list items and CAML queries (see SPSite.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Items are copies of a stored row and are written back only on Update, and unlike SharePoint,
    /// Update and Delete fire no event receivers.
    /// </summary>
    public class SPListItem
    {
        private SPList list;
        private SPFieldCollection fields;
        private Dictionary<string, object> values;

        // A copy of the stored row (values keyed by internal name) until Update.
        internal SPListItem(SPList list, SPFieldCollection fields, Dictionary<string, object> values)
        {
            this.list = list;
            this.fields = fields;
            this.values = values;
        }

        internal SPField Field(string name)
        {
            SPField field = fields.Find(name);
            if (field == null)
                throw new ArgumentException("Column '" + name + "' does not exist. It may have been deleted by another user.");
            return field;
        }

        public object this[string fieldName]
        {
            get
            {
                object value;
                values.TryGetValue(Field(fieldName).InternalName, out value);
                return value;
            }
            set
            {
                SPField field = Field(fieldName);
                values[field.InternalName] = SPField.Convert(field.Type, value);
            }
        }

        public int ID
        {
            get { return values.ContainsKey("ID") ? (int)values["ID"] : 0; }
        }

        public string Title
        {
            get { return (string)this["Title"]; }
        }

        public string Url
        {
            // This is always ID_.000, even in a library, where SharePoint gives the document's
            // path.
            get { return list.RootFolderUrl.Substring(1) + "/" + ID + "_.000"; }
        }

        public SPWeb Web
        {
            get { return list.ParentWeb; }
        }

        // Stores the row; a new item gets its ID and Created.
        public void Update()
        {
            list.Edit(l =>
            {
                XElement row;
                if (ID == 0)
                {
                    values["ID"] = (int)l.Attribute("nextid");
                    values["Created"] = DateTime.Now;
                    l.SetAttributeValue("nextid", ID + 1);
                    row = new XElement("item");
                    l.Add(row);
                }
                else
                    row = l.Elements("item").First(i => (int)i.Attribute("ID") == ID);
                row.RemoveAttributes();
                foreach (KeyValuePair<string, object> value in values.Where(v => v.Value != null))
                    row.SetAttributeValue(value.Key, SPField.Format(value.Value));
            });
        }

        public void SystemUpdate(bool bIncrementListItemVersion)
        {
            Update();
        }

        public void Delete()
        {
            list.Edit(l => l.Elements("item").First(i => (int)i.Attribute("ID") == ID).Remove());
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private SPList list;
        private List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        public SPListItem Add()
        {
            return new SPListItem(list, list.Fields, new Dictionary<string, object>());
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        // Runs the CAML that the solution writes: <Where><Eq> on one field, and <OrderBy>.
        internal static List<SPListItem> Run(string query, List<SPListItem> items)
        {
            XElement caml = XElement.Parse("<Query>" + query + "</Query>");
            // Every Eq is applied as if all were under And. Other CAML elements, such as Or or
            // Neq, are ignored here, while SharePoint honors them.
            foreach (XElement eq in caml.Descendants("Eq"))
            {
                string name = (string)eq.Element("FieldRef").Attribute("Name");
                items = items.Where(i => Equals(i[name], SPField.Convert(i.Field(name).Type, eq.Element("Value").Value))).ToList();
            }
            foreach (XElement order in caml.Descendants("OrderBy").Elements("FieldRef"))
            {
                string name = (string)order.Attribute("Name");
                items = (string)order.Attribute("Ascending") == "FALSE" ? items.OrderByDescending(i => i[name]).ToList() : items.OrderBy(i => i[name]).ToList();
            }
            return items;
        }
    }
}
