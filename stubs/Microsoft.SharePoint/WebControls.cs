// Stand-in for SharePoint's web controls and utilities that the layouts pages use (see SPSite.cs).
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public enum SPControlMode
    {
        Invalid,
        Display,
        Edit,
        New
    }

    public enum SPDataSourceMode
    {
        List
    }

    public class SPGridView : GridView
    {
    }

    // The items of List that SelectCommand selects, one row an item, columns named by field title.
    public class SPDataSource : IListSource, IDisposable
    {
        public SPList List { get; set; }
        public SPDataSourceMode DataSourceMode { get; set; }
        public bool IncludeHidden { get; set; }
        public SPViewScope Scope { get; set; }
        public string SelectCommand { get; set; }

        public bool ContainsListCollection
        {
            get { return false; }
        }

        public IList GetList()
        {
            DataTable table = new DataTable();
            SPFieldCollection fields = List.Fields;
            foreach (SPField field in fields)
                table.Columns.Add(field.Title, typeof(object));
            foreach (SPListItem item in List.GetItems(new SPQuery { Query = SelectCommand }))
            {
                DataRow row = table.NewRow();
                foreach (SPField field in fields)
                    row[field.Title] = item[field.InternalName] ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table.DefaultView;
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPHttpUtility
    {
        public static string HtmlEncode(string stringToEncode)
        {
            return HttpUtility.HtmlEncode(stringToEncode);
        }

        // Escapes all but letters, digits and a few safe characters as \uXXXX, so that the text
        // can stand inside a script's string literal.
        public static string EcmaScriptStringLiteralEncode(string scriptLiteralToEncode)
        {
            StringBuilder result = new StringBuilder();
            foreach (char c in scriptLiteralToEncode ?? "")
            {
                if (char.IsLetterOrDigit(c) || " .,:/_-?=#%".IndexOf(c) >= 0)
                    result.Append(c);
                else
                    result.Append("\\u").Append(((int)c).ToString("x4"));
            }
            return result.ToString();
        }
    }
}
