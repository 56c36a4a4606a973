/*
 * Renders and handles a SharePoint form for creating, editing or deleting one item of the
 * auto-number configuration list in the current web. On the first request OnLoad copies SOURCE, ID
 * and ACTION from the query string into hidden fields and sets the control mode.
 * CreateChildControls then builds the form table and, in edit mode, fills it from the list item
 * selected by that ID. Save writes the posted values to a new or existing item, and Delete removes
 * the item; both then redirect to the filtered source URL. Client script registered at PreRender
 * opens a field-picker dialog and makes the field-name box read-only.
 */
using System;
using System.Security.Permissions;
using System.Collections;
using Microsoft.JScript;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Lorlevo.MOSS2007.Features
{
    /// <summary>
    /// Implementing INamingContainer prefixes each child's client ID with this control's ID. The
    /// hard-coded element IDs in the scripts below, such as
    /// 'ctl00_PlaceHolderMain_AutoNumEdit1_fldField', match only when this control has ID
    /// AutoNumEdit1 inside PlaceHolderMain.
    /// </summary>
    [
        ToolboxData("<{0}:AutoNumEdit runat=server></{0}:AutoNumEdit>"), 
    ]
    public class AutoNumEdit : WebControl, INamingContainer
    {
        // Html template for buttons
        private const string sMenuButton = "<div class=\"ms-HoverCellInActive\" \r\n" +
                        "                        onmouseover=\"this.className='ms-HoverCellActive'\" \r\n" +
                        "                        onmouseout=\"this.className='ms-HoverCellInActive'\"> \r\n" +
                        "                        <a id=\"MSO_MyMenuLink\" style=\"CURSOR: hand\" \r\n" +
                        "                        onclick=\"wsc_showmenu(this);\" tabindex=\"0\">       \r\n" +
                        "                        <img alt=\"Select\" src=\"/_layouts/images/menudark.gif\" \r\n" +
                        "                        align=\"absBottom\"> </a> \r\n" +
                        "                        </div>";

        /// <summary>
        /// CreateChildControls, bSave_Click and Delete_Rec all look this list up by title in the
        /// current web, and the indexer throws when no list has this title.
        /// </summary>
        private const string sConfigName = "Lorlevo AutoRef Config";

        /// <summary>
        /// Set only in CreateChildControls. bSave_Click and Delete_Rec declare locals with the same
        /// names and do not use these fields.
        /// </summary>
        private SPList oList;
        private SPListItem oItem;
        /// <summary>
        /// Set through the ControlMode setter. CreateChildControls compares it with Edit to decide
        /// whether to load oItem, prefill the fields and show Delete.
        /// </summary>
        private SPControlMode mControlMode;

        // Child Controls
        Table controlsTable;
        Table buttonsTable;
        /// <summary>
        /// Carries the filtered return URL across postbacks; Save and Delete redirect to it.
        /// </summary>
        HtmlInputHidden tbURL;
        /// <summary>
        /// Holds the item ID from the query string so that Save and Delete can reopen the same item
        /// on postback.
        /// </summary>
        HtmlInputHidden tbID;
        /// <summary>
        /// Its posted value is saved as the item's Format. No server code here fills it.
        /// </summary>
        HtmlInputHidden tbFormat;
        /// <summary>
        /// showFieldPicker writes the chosen field's internal name into the element with this
        /// control's full client ID, so this ID must stay fixed.
        /// </summary>
        HtmlInputHidden tbInternalName;
        /// <summary>
        /// Holds the upper-cased ACTION value. Only "EDIT" makes Save update an existing item
        /// instead of adding one.
        /// </summary>
        HtmlInputHidden tbAction;
        Label fError;
        TextBox fCounterLength;
        TextBox fFieldName;
        TextBox fURL;
        TextBox fLibURL;
        TextBox fCounter;
        CheckBox cbCounterMain;
        DropDownList cbCounterReset;
        DropDownList cbYearDigits;
        Button bSave;
        Button bCancel;
        protected Button bDelete;

        // Client script
        private string CONTROL_SCRIPT = "\r\n" +
"function showFieldPicker(urlFieldId, nameFieldId)\r\n" +
"{ \r\n" +
"    var sourceUrlCtrl = document.getElementById(urlFieldId);\r\n" +
"    if(sourceUrlCtrl == null)\r\n" +
"    {\r\n" +
"        alert('Could not find control: '+urlFieldId);\r\n" +
"        return;\r\n" +
"    }\r\n" +
"\r\n" +
"    if(sourceUrlCtrl.value == '')\r\n" +
"    {\r\n" +
"        alert('Please, fill the List Url field');\r\n" +
"        return;\r\n" +
"    }\r\n" +
"    var iTime = new Date().getTime();\r\n" +
"    \r\n" +
"// window.open('ws_autoreffldpicker.aspx?lsturl='+sourceUrlCtrl.value+'&dt='+iTime);\r\n" +
"// return;\r\n" +
"  \r\n" +
"    var res = window.showModalDialog('ws_autoreffldpicker.aspx?lsturl='+sourceUrlCtrl.value+'&dt='+iTime,'',\r\n" +
"            'dialogHeight=400px;dialogWidth=300px;status=0');\r\n" +
"    if (res)\r\n" +
"    {\r\n" +
"       var resArray = res.split('^');\r\n" +
"//      debugger;\r\n" +
"       var nameFieldCtrl = document.getElementById(nameFieldId);\r\n" +
"       nameFieldCtrl.value = resArray[0];\r\n" +
"       var valueFieldCtrl = document.getElementById('ctl00_PlaceHolderMain_AutoNumEdit1_tbInternalName');\r\n" +
"       valueFieldCtrl.value = resArray[1];\r\n" +
"    }\r\n" +
"    \r\n" +
"}\r\n";

        public AutoNumEdit()
        {
            // The handler registers the client scripts once the page exists.
            PreRender += new EventHandler(AutoNumEdit_PreRender);

            // Child controls init
            controlsTable = new Table();
            controlsTable.CellPadding = 0;
            controlsTable.CellSpacing = 0;

            buttonsTable = new Table();

            tbURL = new HtmlInputHidden();
            tbID = new HtmlInputHidden();

            tbFormat = new HtmlInputHidden();
            tbFormat.ID = "tbFormat";

            tbAction = new HtmlInputHidden();

            tbInternalName = new HtmlInputHidden();
            tbInternalName.ID = "tbInternalName";

            fFieldName = new TextBox();
            // The PreRender script finds this box by the client ID built from "fldField".
            fFieldName.ID = "fldField";
            fFieldName.Width = new Unit("80%");

            fURL = new TextBox();
            fURL.ID = "fldURL";
            fURL.Width = new Unit("100%");

            fLibURL = new TextBox();
            fLibURL.ID = "fldLibURL";
            fLibURL.Width = new Unit("80%");

            fError = new Label();
            fError.CssClass = "ms-formvalidation";

            fCounterLength = new TextBox();
            fCounterLength.ID = "fldCounterLength";
            fCounterLength.Width = new Unit("80%");

            fCounter = new TextBox();
            fCounter.ID = "fldCounter";
            fCounter.Width = new Unit("80%");

            cbCounterMain = new CheckBox();
            cbCounterMain.ID = "cbCounter";

            cbCounterReset = new DropDownList();
            cbCounterReset.ID = "cbCounterReset";
            cbCounterReset.Width = new Unit("80%");
            // The item text is stored verbatim in "Counter Reset" on save and is matched back by
            // text when editing.
            cbCounterReset.Items.Add("Never");
            cbCounterReset.Items.Add("Each day");
            cbCounterReset.Items.Add("Each month");
            cbCounterReset.Items.Add("Each year");


            cbYearDigits = new DropDownList();
            cbYearDigits.ID = "cbYearDigits";
            cbYearDigits.Width = new Unit("80%");
            // The selected text is parsed to an integer and stored as YearDigits.
            cbYearDigits.Items.Add("2");
            cbYearDigits.Items.Add("4");

            bSave = new Button();
            bSave.Text = "Save";
            bSave.ID = "bSave";
            bSave.CssClass = "ms-ButtonHeightWidth";

            // The client function runs in the browser before the postback; bSave_Click then runs
            // on the server.
            bSave.OnClientClick = @"wsnum_save();";

            bSave.Click += new EventHandler(bSave_Click);

            bDelete = new Button();
            bDelete.Text = "Delete";
            bDelete.ID = "bDelete";
            bDelete.CssClass = "ms-ButtonHeightWidth";
            bDelete.Click += new EventHandler(Delete_Rec);

            // Cancel has no server handler. CreateChildControls gives it client-side navigation
            // that cancels the postback.
            bCancel = new Button();
            bCancel.Text = "Cancel";
            bCancel.ID = "bCancel";
            bCancel.CssClass = "ms-ButtonHeightWidth";
        }

        private void AutoNumEdit_PreRender(object sender, EventArgs e)
        {

            // Marks the field-name box read-only in the browser, so its value normally comes from
            // showFieldPicker.
            string sScript = "<script type='text/javascript'> \r\n" +
                                  "                  document.getElementById('ctl00_PlaceHolderMain_AutoNumEdit1_fldField').readOnly = true;\r\n" +
                                  "                  </script>";
            ClientScriptManager cs = this.Page.ClientScript;
            // The key is unique per control instance, so the picker script is registered once per
            // control. The startup key "ane_script" is fixed, so a second registration under it on
            // the same page is ignored.
            string cstype = "autonumedit_" + this.UniqueID;

            if (!cs.IsClientScriptBlockRegistered(cstype))
            {

                // The final argument makes ASP.NET wrap the script in script tags, because
                // CONTROL_SCRIPT has none of its own.
                cs.RegisterClientScriptBlock(this.Page.GetType(), cstype, CONTROL_SCRIPT, true);
                // sScript already contains its own script tags, so the overload without automatic
                // tags is used.
                cs.RegisterStartupScript(this.Page.GetType(), "ane_script", sScript);

            }

        }

        protected void Delete_Rec(object sender, EventArgs e)
        {
            SPList oList = SPContext.Current.Web.Lists[sConfigName];
            // The ID comes from the posted hidden field. A non-numeric value makes Convert throw,
            // and nothing here catches it.
            SPListItem oItem = oList.GetItemById(System.Convert.ToInt32(tbID.Value));
            oItem.Delete();
            // Passing true ends the request after the redirect is issued.
            Page.Response.Redirect(GetSourceUrl(tbURL.Value), true);
        }

        private string GetSourceUrl(string sSource)
        {
            if (string.IsNullOrEmpty(sSource))
                return sSource;
            Uri uri;
            if (Uri.TryCreate(sSource.Trim(), UriKind.Absolute, out uri))
            {
                // The host comparison ignores case and does not compare ports.
                if ((uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps) &&
                    string.Equals(uri.Host, Page.Request.Url.Host, StringComparison.OrdinalIgnoreCase))
                    return sSource;
                // An absolute URL with another scheme or host falls back to the web URL.
                return SPContext.Current.Web.Url;
            }
            string sTrimmed = sSource.Trim();
            int iColon = sTrimmed.IndexOf(':');
            int iDelim = sTrimmed.IndexOfAny(new char[] { '/', '?', '#' });
            // Rejects relative text starting with "//", "/\" or "\", and text whose colon comes
            // before any '/', '?' or '#' (or appears with none of them). For example,
            // "page.aspx?t=1:2" is kept because its colon follows the '?'.
            if (sTrimmed.StartsWith("//") || sTrimmed.StartsWith("/\\") || sTrimmed.StartsWith("\\") ||
                (iColon >= 0 && (iDelim < 0 || iColon < iDelim)))
                return SPContext.Current.Web.Url;
            // The untrimmed original is returned, not sTrimmed.
            return sSource;
        }

        protected void bSave_Click(object sender, EventArgs e)
        {
            try
            {
                SPList oList = SPContext.Current.Web.Lists[sConfigName];

                // Checks counter length
                string sCounterLength = "";
                try
                {
                    // Parsing and re-printing normalizes the text: " 007 " becomes "7", and "abc"
                    // throws into the catch below.
                    sCounterLength = System.Convert.ToInt32(fCounterLength.Text.Trim()).ToString();
                }
                catch
                {
                    // When the global counter is checked, an invalid length is ignored,
                    // sCounterLength stays "", and MinLength is not written.
                    if (!cbCounterMain.Checked)
                    {
                        // Invalid length
                        Label l = new Label();
                        l.Text = "Value for field 'Counter Minimal Length' is invalid";
                        l.CssClass = "ms-formvalidation";
                        // Appended after the form table, so the message renders below the form;
                        // nothing is saved.
                        Controls.Add(l);
                        return;
                    }
                }
                SPListItem oItem;
                // Gets item if edit mode
                if (tbAction.Value == "EDIT")
                    oItem = oList.GetItemById(System.Convert.ToInt32(tbID.Value));
                else
                    oItem = oList.Items.Add();

                // JScript decodeURI reverses percent-escaping, for example "%20" becomes a space,
                // before the text is stored and echoed back.
                fURL.Text = GlobalObject.decodeURI(fURL.Text);

                oItem["Field Name"] = fFieldName.Text;
                // Items saved from this form are always marked as not main.
                oItem["IsMain"] = 0;
                // A SharePoint URL column takes "address, description"; the same text is used for
                // both parts. CreateChildControls reads back the part before the first comma.
                oItem["URL"] = fURL.Text + ", " + fURL.Text;
                oItem["Format"] = tbFormat.Value;
                if (cbCounterMain.Checked)
                {
                    oItem["UseMainCounter"] = 1;
                }
                else
                {
                    oItem["UseMainCounter"] = 0;
                    // Non-numeric counter text throws a FormatException here; the outer catch
                    // shows its message, and the item is not updated.
                    oItem["Counter"] = System.Convert.ToDouble(fCounter.Text);
                    oItem["MinLength"] = sCounterLength;
                }
                oItem["Internal Name"] = tbInternalName.Value;
                oItem["Counter Reset"] = cbCounterReset.SelectedItem.Text;
                oItem["YearDigits"] = System.Convert.ToInt32(cbYearDigits.SelectedItem.Text);
                // Nothing is committed before this call, so any earlier exception leaves the
                // stored item unchanged.
                oItem.Update();

                // Back
                Page.Response.Redirect(GetSourceUrl(tbURL.Value), true);
            }
            catch (Exception ex)
            {
                // Data error
                Label l = new Label();
                // The message of any exception in the block is shown below the form, and the
                // exception is not rethrown.
                l.Text = ex.Message;
                l.CssClass = "ms-formvalidation";
                Controls.Add(l);
            }
        }

        protected override void OnLoad(System.EventArgs e)
        {
            base.OnLoad(e);
            // These run only on the first request. On postbacks the hidden fields bring back their
            // values through the posted form data.
            if (!Page.IsPostBack)
            {
                // SOURCE is filtered before it is stored, so later redirects use the checked
                // value.
                tbURL.Value = GetSourceUrl(Page.Request.QueryString["SOURCE"]);
                tbID.Value = Page.Request.QueryString["ID"];
                // The null guard avoids calling ToUpper on a missing parameter; for example,
                // "edit" becomes "EDIT".
                tbAction.Value = (Page.Request.QueryString["ACTION"] ?? "").ToUpper();

                this.ControlMode = tbAction.Value;
            }
        }

        /// <summary>
        /// The getter returns the enum name, such as "Edit". The setter matches exactly "EDIT",
        /// "NEW" or "Display" with case; any other value, including "" or "DISPLAY", leaves the
        /// mode as it was.
        /// </summary>
        public string ControlMode
        {
            get
            {
                return mControlMode.ToString();
            }
            set
            {
                switch (value)
                {
                    case "EDIT": mControlMode = SPControlMode.Edit; break;
                    case "NEW": mControlMode = SPControlMode.New; break;
                    case "Display": mControlMode = SPControlMode.Display; break;
                    default: break;
                }
            }
        }

        /// <summary>
        /// Builds the form as label/body rows in controlsTable. It relies on mControlMode having
        /// been set before it runs: in Edit mode it loads the item named by tbID and prefills every
        /// field, and otherwise it uses the defaults.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Adds controls
            Controls.Add(tbURL);
            Controls.Add(tbID);
            Controls.Add(tbFormat);
            Controls.Add(tbAction);
            Controls.Add(tbInternalName);

            Controls.Add(fError);

            // Visual controls
            Controls.Add(controlsTable);
            controlsTable.Width = new Unit("99%");

            fError.Visible = false;

            oList = SPContext.Current.Web.Lists[sConfigName];

            // Gets item if edit mode
            if (mControlMode == SPControlMode.Edit)
            {
                // tbID was filled from the query string in OnLoad.
                oItem = oList.GetItemById(System.Convert.ToInt32(tbID.Value));
            }

            // Site URL
            TableRow tr = new TableRow();
            controlsTable.Rows.Add(tr);

            TableCell tcLabel = new TableCell();
            tcLabel.Text = "URL<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            TableCell tc = new TableCell();
            tr.Cells.Add(tc);

            string sURL;
            int iPos;
            if (mControlMode == SPControlMode.Edit)
            {
                // The address is the part before the first comma of the stored "address,
                // description" value. A value without a comma gives IndexOf -1, and Substring then
                // throws.
                sURL = (oItem["URL"]).ToString();
                iPos = sURL.IndexOf(',');
                fURL.Text = sURL.Substring(0,iPos);
            }

            Table tblUrls = new Table();
            tblUrls.Width = new Unit("80%");
            tc.Controls.Add(tblUrls);
            TableRow trUrls = new TableRow();
            tblUrls.Rows.Add(trUrls);
            TableCell tcUrls = new TableCell();
            trUrls.Cells.Add(tcUrls);

            tcUrls.Text = "<span class='ms-formdescription'>Type the Site/Library/List/Folder URL.  <A href='javascript: TestNumURL()'>Test URL</A></span>";

            trUrls = new TableRow();
            tblUrls.Rows.Add(trUrls);
            tcUrls = new TableCell();
            trUrls.Cells.Add(tcUrls);
            tcUrls.Controls.Add(fURL);

			tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";

			// Format
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Format<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);

            tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";

            // Table for format
            Table tFormat = new Table();
            tFormat.CellSpacing = 0;
            // Together with the naming container this gives the format cells IDs ending tdNum0 to
            // tdNum7.
            tFormat.ID = "tblFormat";
            tc.Controls.Add(tFormat);

            // Format parsing
            ArrayList a = null;
            if (mControlMode == SPControlMode.Edit)
            {
                string sFormat = (oItem["Format"]).ToString();
                a = new ArrayList();
                int iPos2 = 0;
                // Each pass removes everything through the next "}}". Tracing the example: iPos is
                // 4 and iPos2 is 10, giving Substring(6, 4) = "YEAR"; then Remove(0, 12) leaves
                // "-{{COUNTER}}". Every "{{" must be closed by "}}", or the length passed to
                // Substring goes negative and it throws.
                while ((iPos = sFormat.IndexOf("{{")) >= 0)
                {
                    // Save previous text if any
                    if (iPos > 0)
                        a.Add(sFormat.Substring(0, iPos));
                    // Account text
                    iPos2 = sFormat.IndexOf("}}", iPos);
                    string sText = sFormat.Substring(iPos + 2, iPos2 - iPos - 2);
                    a.Add(sText);
                    sFormat = sFormat.Remove(0, iPos2+2);
                }
                // Add the rest text
                if (sFormat != "")
                    a.Add(sFormat);
            }

            // Creating the elements
            TableRow trFormat = new TableRow();
            tFormat.Rows.Add(trFormat);
            bool bRightToLeft;
            // There are exactly eight slots, each a content cell followed by a menu-button cell.
            // Parsed parts beyond eight are not shown, and unused slots read "Not Set". In New
            // mode a is null, but the Edit test short-circuits before a.Count is read.
            for (int i = 0; i < 8; i++)
            {
                // Format element
                TableCell tcItem = new TableCell();
                tcItem.ID = "tdNum" + i.ToString();
                if (mControlMode == SPControlMode.Edit && i < a.Count)
                {
                    string sItem = a[i].ToString();
                    // The four token names are shown highlighted. The itemType attribute records
                    // whether each slot holds a token, literal text or nothing.
                    if (sItem == "COUNTER" || sItem == "DAY" || sItem == "MONTH" || sItem == "YEAR")
                    {
                        tcItem.Text = "<span style='background-color: #ffff66'>" + sItem + "</span>";
                        tcItem.Attributes.Add("itemType", sItem);
                    }
                    else
                    {
                        // Literal text is HTML-encoded into the value attribute, so quotes or '<'
                        // in saved text stay inside the input's value.
                        tcItem.Text = "<INPUT type='text' style='width:40px! important' value='" + SPHttpUtility.HtmlEncode(sItem) + "'/>";
                        tcItem.Attributes.Add("itemType", "text");
                    }
                }
                else
                {
                    tcItem.Text = "<I>Not Set</I>";
                    tcItem.Attributes.Add("itemType", "empty");
                }
                tcItem.CssClass = "ms-formbody";
                // Only the first slot gets a start-side border, which is on the right for
                // right-to-left webs.
                if (i == 0)
                {
                    bRightToLeft = SPContext.Current.Web.RegionalSettings.IsRightToLeft;
                    if (bRightToLeft)
                        tcItem.Style.Add("border-right", "gray 1px solid");
                    else
                        tcItem.Style.Add("border-left", "gray 1px solid");
                }
                tcItem.Style.Add("border-top", "gray 1px solid");
                tcItem.Style.Add("border-bottom", "gray 1px solid");
                tcItem.Style.Add(HtmlTextWriterStyle.VerticalAlign, "middle");
                trFormat.Cells.Add(tcItem);

                // Menu button
                tcItem = new TableCell();
                tcItem.Text = sMenuButton;
                tcItem.Style.Add("border-top", "gray 1px solid");
                // The menu cell draws the end-side border. With the top, bottom and first-slot
                // borders, this frames the row and puts a divider after each menu button.
                bRightToLeft = SPContext.Current.Web.RegionalSettings.IsRightToLeft;
                if (bRightToLeft)
                    tcItem.Style.Add("border-left", "gray 1px solid");
                else
                    tcItem.Style.Add("border-right", "gray 1px solid");
                tcItem.Style.Add("border-bottom", "gray 1px solid");
                trFormat.Cells.Add(tcItem);
            }

            // Field
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Field<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);

            Table tField = new Table();
            tField.Width = new Unit("100%");
            tc.Controls.Add(tField);

            TableRow trField = new TableRow();
            tField.Rows.Add(trField);
            TableCell tcField = new TableCell();
            trField.Cells.Add(tcField);
            tcField.Text = "<span class='ms-formdescription'>Type List URL from which you want to select the field.</span>";
            tcField.CssClass = "ms-formlabel";
            // Only the last CssClass assignment takes effect, so these cells use ms-formbody.
            tcField.CssClass = "ms-formbody";

            trField = new TableRow();
            tField.Rows.Add(trField);
            tcField = new TableCell();
            trField.Cells.Add(tcField);
            tcField.Controls.Add(fLibURL);
            tcField.CssClass = "ms-formlabel";
            tcField.CssClass = "ms-formbody";

            trField = new TableRow();
            tField.Rows.Add(trField);
            tcField = new TableCell();
            trField.Cells.Add(tcField);
            tcField.CssClass = "ms-formlabel";
            tcField.CssClass = "ms-formbody";

            if (mControlMode == SPControlMode.Edit)
            {
                // The name box is prefilled from the item Title, and the hidden internal name from
                // "Internal Name" when that column has a value.
                fFieldName.Text = oItem.Title;
                if (oItem["Internal Name"] != null)
                    tbInternalName.Value = (oItem["Internal Name"]).ToString();

            }

            tcField.Controls.Add(fFieldName);

            tcLabel.CssClass = "ms-formlabel";
            tc.CssClass = "ms-formbody";

            HtmlGenericControl aNode = new HtmlGenericControl();
            tcField.Controls.Add(aNode);
            // The link passes the client IDs of the list-URL box and the name box, which
            // showFieldPicker looks up with getElementById.
            aNode.InnerHtml = string.Format("<a href='javascript:' onClick=\"showFieldPicker('{0}','{1}')\"; >Choose Field</a>",
                fLibURL.ClientID, fFieldName.ClientID);


            // Main counter checkbox
			tr = new TableRow();
			controlsTable.Rows.Add(tr);

			tcLabel = new TableCell();
			tcLabel.Text = "Use Global Counter";
			tr.Cells.Add(tcLabel);

			tc = new TableCell();
			tr.Cells.Add(tc);

            tc.Controls.Add(cbCounterMain);

            // No way for enabling this option in SharePoint Standard
            cbCounterMain.Enabled = false;
            Label lblUnavailable = new Label();
            lblUnavailable.Text = "Farm-level (cross site collections) counter is enabled in Enterprise version only";
            // Explains in the form why the checkbox is always disabled.
            tc.Controls.Add(lblUnavailable);

            tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";

			// Counter
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Counter<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);


            if (mControlMode == SPControlMode.Edit)
            {
                // A missing Counter leaves the box empty in edit mode; new items start at 1.
                if (oItem["Counter"] != null)
                    fCounter.Text = (oItem["Counter"]).ToString();

            }
            else
            {
                fCounter.Text = "1";
            }
			tc.Controls.Add(fCounter);

			tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";

            // Minimal counter length
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Counter Minimal Length<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);

            if (mControlMode == SPControlMode.Edit)
            {
                // A missing MinLength is shown as "0", the same default that new items get.
                if (oItem["MinLength"] == null)
                    fCounterLength.Text = "0";
                else
                    fCounterLength.Text = (oItem["MinLength"]).ToString();

            }
            else
            {
                fCounterLength.Text = "0";
            }
			tc.Controls.Add(fCounterLength);

			tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";

			// Daily/Monthly/Anual counter reset
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Reset Counter to 1<span class='ms-formvalidation'>*</span>";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);


            if (mControlMode == SPControlMode.Edit)
            {
                // The stored text selects the matching list item; a missing value shows "Never".
                if (oItem["Counter Reset"] == null)
                    cbCounterReset.Text = "Never";
                else
                    cbCounterReset.Text = (oItem["Counter Reset"]).ToString();
            }
            else
            {
                cbCounterReset.Text = "Never";
            }
            tc.Controls.Add(cbCounterReset);

			tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";


            // Year digits count
            tr = new TableRow();
            controlsTable.Rows.Add(tr);

            tcLabel = new TableCell();
            tcLabel.Text = "Year Digits Count";
            tr.Cells.Add(tcLabel);

            tc = new TableCell();
            tr.Cells.Add(tc);


            if (mControlMode == SPControlMode.Edit)
            {
                // YearDigits is stored as an integer, so ToString gives "2" or "4", matching the
                // item texts.
                if (oItem["YearDigits"] == null)
                    cbYearDigits.Text = "4";
                else
                    cbYearDigits.Text = (oItem["YearDigits"]).ToString();
            }
            else
            {
                cbYearDigits.Text = "4";
            }
            tc.Controls.Add(cbYearDigits);

			tcLabel.CssClass = "ms-formlabel";
			tc.CssClass = "ms-formbody";



			// VSpace
			tr = new TableRow();
			controlsTable.Rows.Add(tr);
			tc = new TableCell();
			// A spacer row spanning both columns, 10 pixels high.
			tc.ColumnSpan = 2;
			tc.CssClass = "ms-descriptiontext";
            tc.Height = new System.Web.UI.WebControls.Unit(10);
			tr.Cells.Add(tc);

			// Buttons panel
			tr = new TableRow();
			controlsTable.Rows.Add(tr);
			tc = new TableCell();
			tr.Cells.Add(tc);
			// The first cell is left empty, so the buttons sit right-aligned under the body
			// column.
			tc = new TableCell();
			tc.Style.Add(HtmlTextWriterStyle.TextAlign, "right");
			tc.CssClass = "ms-descriptiontext";
			tc.Controls.Add(buttonsTable);
			tr.Cells.Add(tc);

			tr = new TableRow();
			buttonsTable.Rows.Add(tr);
			tc = new TableCell();
			tr.Cells.Add(tc);
			tc.Controls.Add(bSave);
			tc = new TableCell();
			tr.Cells.Add(tc);
			tc.Controls.Add(bDelete);
			
			// Delete is shown only in edit mode, because it needs tbID to name an existing item.
			if (mControlMode != SPControlMode.Edit)
			{
				bDelete.Visible = false;
			}
			tc = new TableCell();
			tr.Cells.Add(tc);
			// Cancel navigates in the browser to the filtered SOURCE of the current request.
			// EcmaScriptStringLiteralEncode escapes the URL for the single-quoted string, and
			// returning false stops the postback.
			bCancel.OnClientClick = "window.location='" + SPHttpUtility.EcmaScriptStringLiteralEncode(GetSourceUrl(Page.Request.QueryString["SOURCE"])) + 
				"';return false;";
			tc.Controls.Add(bCancel);

        }
    }
}
