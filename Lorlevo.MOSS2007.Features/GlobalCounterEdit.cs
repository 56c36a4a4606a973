/*
 * Edits one configuration record: the item flagged IsMain in the list named by sConfigName on the
 * current web, which holds a counter and a minimal length. On the first request OnLoad records the
 * SOURCE return address and the ACTION mode. CreateChildControls then finds or creates that record
 * and builds a form whose text boxes show the stored values in Edit mode and defaults otherwise.
 * Save writes both values back and redirects through GetLocalUrl, which keeps the target on the
 * request's host or falls back to the site URL. Errors appear as labels appended to the control.
 */
namespace Lorlevo.MOSS2007.Features
{
   using Microsoft.SharePoint;
   using Microsoft.SharePoint.Utilities;
   using Microsoft.SharePoint.WebControls;
   using System;
   using System.Web;
   using System.Web.UI;
   using System.Web.UI.WebControls;
   using System.Web.UI.WebControls.WebParts;
   using System.Web.UI.HtmlControls;

   [ToolboxData("<{0}:GlobalCounterEdit runat=server></{0}:GlobalCounterEdit>")]
   public class GlobalCounterEdit : WebControl, INamingContainer
   {
      /// <summary>
      /// Outer layout table: two input rows, a spacer row and a row holding buttonsTable on the
      /// right.
      /// </summary>
      private Table controlsTable;
      private Table buttonsTable;
      HtmlInputHidden tbURL;
      /// <summary>
      /// Set only through the ControlMode setter and read in CreateChildControls to choose between
      /// stored values and defaults.
      /// </summary>
      private SPControlMode mControlMode;
      /// <summary>
      /// Assigned in CreateChildControls; bSave_Click relies on it, which works because the form,
      /// and with it the Save button, has to be built before the button can raise Click.
      /// </summary>
      private SPList oList;
      private SPListItem oItem;
      const string sConfigName = "Lorlevo AutoRef Config";

      private HtmlInputHidden tbID;
      private HtmlInputHidden tbAction;

      private Label fError;
      private TextBox fCounterLength;
      private TextBox fCounter;
      private Button bSave;
      private Button bCancel;



      public GlobalCounterEdit()
      {
         // The handler attached here is empty, so subscribing has no effect on output.
         this.PreRender += new EventHandler(GlobalCounterEdit_PreRender);
         controlsTable = new Table();
         controlsTable.CellPadding = 0;
         controlsTable.CellSpacing = 0;
         buttonsTable = new Table();
         tbURL = new HtmlInputHidden();
         tbID = new HtmlInputHidden();
         tbAction = new HtmlInputHidden();
         fError = new Label();
         fError.CssClass = "ms-formvalidation";
         fCounterLength = new TextBox();
         fCounterLength.ID = "fldCounterLength";
         fCounterLength.Width = Unit.Percentage(80);
         fCounter = new TextBox();
         fCounter.ID = "fldCounter";
         fCounter.Width = Unit.Percentage(80);
         bSave = new Button();
         bSave.Text = "Save";
         bSave.ID = "bSave";
         bSave.CssClass = "ms-ButtonHeightWidth";
         // Runs client script before the postback; the function is expected to exist on the
         // hosting page.
         bSave.OnClientClick = "wsnum_save();";
         bSave.Click += new EventHandler(bSave_Click);
         bCancel = new Button();
         bCancel.Text = "Cancel";
         bCancel.ID = "bCancel";
         bCancel.CssClass = "ms-ButtonHeightWidth";
      }

      private void GlobalCounterEdit_PreRender(object sender, EventArgs e)
      {
      }

      protected void bSave_Click(object sender, EventArgs e)
      {
         // Holds the minimal length as a normalized integer string, for example " 007 " becomes
         // "7".
         string sCounterLength = "";
         try
         {
            // A non-integer or out-of-range value lands in the catch below, which shows a message
            // and returns before any list item is touched.
            try { sCounterLength = Convert.ToInt32(fCounterLength.Text.Trim()).ToString(); }
            catch
            {
               Label lError = new Label();
               lError.Text = "Value for field 'Counter Minimal Length' is invalid";
               lError.CssClass = "ms-formvalidation";
               this.Controls.Add(lError);
               return;
            }

            SPListItem oRecord;
            SPQuery oQuery = new SPQuery();
            oQuery.Query = @"<Where>
      <Eq>
         <FieldRef Name=""IsMain"" />
         <Value Type=""Boolean"">1</Value>
      </Eq>
   </Where>";
            // Looks up the main record again rather than reusing oItem, so the save targets
            // whatever record is flagged now.
            SPListItemCollection oItems = oList.GetItems(oQuery);
            if (oItems.Count == 0)
            {
               // A new record gets only its name and flag here; Counter and MinLength are filled
               // below, before the single Update call.
               oRecord = oList.Items.Add();
               oRecord["Field Name"] = "SYSTEM";
               oRecord["IsMain"] = true;
            }
            else
               oRecord = oItems[0];

            oRecord["Counter"] = Convert.ToDouble(fCounter.Text);
            oRecord["MinLength"] = sCounterLength;
            oRecord.Update();
            // Redirects through GetLocalUrl, so a SOURCE that points off-host sends the user to
            // the site URL instead.
            this.Page.Response.Redirect(GetLocalUrl(tbURL.Value), true);
         }
         catch (Exception ex)
         {
            Label lError = new Label();
            lError.Text = ex.Message;
            lError.CssClass = "ms-formvalidation";
            this.Controls.Add(lError);
         }
      }

      /// <summary>
      /// Returns a redirect target that stays on the current request's host. An absolute http or
      /// https URL on that host comes back unchanged. A relative value such as "../List.aspx?x=1"
      /// is resolved against the request URL and comes back as path, query and fragment. Anything
      /// else, including null or empty, falls back to the current web's URL.
      /// </summary>
      private string GetLocalUrl(string url)
      {
         if (!String.IsNullOrEmpty(url))
         {
            Uri requestUrl = Page.Request.Url;
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
               // The host is compared case-insensitively, and the scheme must be http or https, so
               // for example a javascript: or ftp: value is rejected.
               if ((absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps)
                  && String.Equals(absolute.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase))
                  return url;
            }
            else
            {
               Uri resolved;
               if (Uri.TryCreate(requestUrl, url, out resolved)
                  && (resolved.Scheme == Uri.UriSchemeHttp || resolved.Scheme == Uri.UriSchemeHttps)
                  && String.Equals(resolved.Host, requestUrl.Host, StringComparison.OrdinalIgnoreCase))
                  return resolved.PathAndQuery + resolved.Fragment;
            }
         }
         return SPContext.Current.Web.Url;
      }

      /// <summary>
      /// Query-string values are captured only on the first request; on postback they come back
      /// from the hidden fields' view state. A request without ACTION gets no mode.
      /// </summary>
      protected override void OnLoad(EventArgs e)
      {
         base.OnLoad(e);
         // On postback the hidden fields keep their values, so overwriting them here would lose
         // the captured SOURCE and ACTION.
         if (!Page.IsPostBack)
         {
            tbURL.Value = Page.Request.QueryString["SOURCE"];
            // ACTION is upper-cased for tbAction and ControlMode alike, so any casing sent works.
            tbAction.Value = (Page.Request.QueryString["ACTION"] ?? "").ToUpper();
            ControlMode = tbAction.Value;
         }
      }

      public string ControlMode
      {
         get { return mControlMode.ToString(); }
         set
         {
            // Values not listed leave mControlMode unchanged.
            switch (value)
            {
               case "Display":
                  mControlMode = SPControlMode.Display;
                  break;
               case "EDIT":
                  mControlMode = SPControlMode.Edit;
                  break;
               case "NEW":
                  mControlMode = SPControlMode.New;
                  break;
            }
         }
      }

      protected override void CreateChildControls()
      {
         Controls.Add(tbURL);
         Controls.Add(tbID);
         Controls.Add(tbAction);
         Controls.Add(fError);
         Controls.Add(controlsTable);
         controlsTable.Width = Unit.Percentage(99);
         fError.Visible = false;

         // Indexing the list collection by title throws if no such list exists on the current web.
         oList = SPContext.Current.Web.Lists[sConfigName];

         SPQuery oQuery = new SPQuery();
         oQuery.Query = @"<Where>
      <Eq>
         <FieldRef Name=""IsMain"" />
         <Value Type=""Boolean"">1</Value>
      </Eq>
   </Where>";
         SPListItemCollection oItems = oList.GetItems(oQuery);
         // Seeds a main record with Counter 1 and MinLength 0 when none exists, then queries again
         // so oItem always comes from the list's result set.
         if (oItems.Count == 0)
         {
            SPListItem newItem = oList.Items.Add();
            newItem["Field Name"] = "SYSTEM";
            newItem["Counter"] = 1;
            newItem["MinLength"] = 0;
            newItem["IsMain"] = true;
            newItem.Update();
            oItems = oList.GetItems(oQuery);
         }
         oItem = oItems[0];

         TableRow row;
         TableCell cell;

         row = new TableRow();
         controlsTable.Rows.Add(row);
         cell = new TableCell();
         cell.Text = "Counter<span class='ms-formvalidation'>*</span>";
         row.Cells.Add(cell);
         cell = new TableCell();
         row.Cells.Add(cell);
         // Only Edit mode shows stored values; every other mode shows the defaults 1 and 0.
         if (mControlMode == SPControlMode.Edit)
         {
            fCounter.Text = oItem["Counter"].ToString();
         }
         else
         {
            fCounter.Text = "1";
         }
         cell.Controls.Add(fCounter);
         row.Cells[0].CssClass = "ms-formlabel";
         cell.CssClass = "ms-formbody";

         row = new TableRow();
         controlsTable.Rows.Add(row);
         cell = new TableCell();
         cell.Text = "Counter Minimal Length<span class='ms-formvalidation'>*</span>";
         row.Cells.Add(cell);
         cell = new TableCell();
         row.Cells.Add(cell);
         if (mControlMode == SPControlMode.Edit)
         {
            // A missing MinLength value is shown as 0 rather than failing on ToString.
            if (oItem["MinLength"] == null)
               fCounterLength.Text = "0";
            else
               fCounterLength.Text = oItem["MinLength"].ToString();
         }
         else
         {
            fCounterLength.Text = "0";
         }
         cell.Controls.Add(fCounterLength);
         row.Cells[0].CssClass = "ms-formlabel";
         cell.CssClass = "ms-formbody";

         row = new TableRow();
         controlsTable.Rows.Add(row);
         cell = new TableCell();
         cell.ColumnSpan = 2;
         cell.CssClass = "ms-descriptiontext";
         cell.Height = Unit.Pixel(10);
         row.Cells.Add(cell);


         row = new TableRow();
         controlsTable.Rows.Add(row);
         cell = new TableCell();
         row.Cells.Add(cell);
         cell = new TableCell();
         cell.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
         cell.CssClass = "ms-descriptiontext";
         cell.Controls.Add(buttonsTable);
         row.Cells.Add(cell);

         row = new TableRow();
         buttonsTable.Rows.Add(row);
         cell = new TableCell();
         row.Cells.Add(cell);
         cell.Controls.Add(bSave);
         cell = new TableCell();
         row.Cells.Add(cell);
         // Cancel navigates in the browser and returns false, so it never posts back. It reads
         // SOURCE straight from the query string rather than from tbURL, applies the same host
         // check, and encodes the result for a JavaScript string literal.
         bCancel.OnClientClick = "window.location='" + SPHttpUtility.EcmaScriptStringLiteralEncode(GetLocalUrl(Page.Request.QueryString["SOURCE"])) + "';return false;";
         cell.Controls.Add(bCancel);
      }
   }

}
