/*
 * Renders a SharePoint settings page for auto-numbering rules, plus a picker of a list's text
 * fields. AutoNumConfig first works out its trial state from a marker file and caches it in
 * ViewState. It then shows either an expiry notice or a toolbar with a grid. Under elevated
 * privileges it makes sure two root-web lists exist: a settings list, seeded with a SYSTEM
 * main-counter row, and a temporary-data list. The grid shows the settings list's non-main rows,
 * and the elevated site stays open until the control is disposed. SPListFieldsPicker opens the
 * list named by the lstUrl query parameter and offers its editable text fields as radio buttons.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Lorlevo.MOSS2007.Features
{
   [ToolboxData("<{0}:AutoNumConfig runat=server></{0}:AutoNumConfig>")]
   public class AutoNumConfig : WebControl, INamingContainer
   {

      /// <summary>
      /// Title of the settings list that CreateList looks up on the root web and creates when it is
      /// absent.
      /// </summary>
      private const String sConfigName = "Lorlevo AutoRef Config"; //Список с настройками
      private const String sBackupName = "Lorlevo AutoRef Data"; //Список для хранения временных данных

      protected Table mainTable;
      protected Boolean bTrial;
      protected Boolean bTrialExpired;
      /// <summary>
      /// Assigned in CreateList. The grid's data source reads a list from this site after the
      /// elevated delegate has returned, so the site must stay open until Dispose.
      /// </summary>
      private SPSite admSite; //Сайт списка настроек под привилегиями, освобождается вместе с элементом

      public AutoNumConfig()
      {
         mainTable = new Table();
         mainTable.Width = Unit.Percentage(100);
      }

      private void CheckLicense()
      {
         // The result is stored at the end of this method, so a postback reuses it instead of
         // reading the file again. Both keys are always written together, so a non-null TRIAL
         // implies TRIALEXPIRED is present.
         if (this.ViewState["TRIAL"]!=null)
         {
           bTrial=(Boolean)this.ViewState["TRIAL"];
           bTrialExpired = (Boolean)this.ViewState["TRIALEXPIRED"];
           return;
         }

         //Check license
         try
         {
            // Marker file in the Windows system directory; its presence, size and creation time
            // decide the trial flags.
            String systanPath = System.Environment.SystemDirectory + "\\syswan.tsp";
            if (!File.Exists(systanPath))
            {
               // A missing file counts as an expired trial.
               bTrialExpired = true;
               bTrial = true;
            }
            else
            {
               FileInfo sysfi = new FileInfo(systanPath);
               // A file of exactly three bytes clears both flags. Any other length is a trial
               // measured from the file's creation time.
               if (sysfi.Length == 3)
               {
                  bTrial = false;
                  bTrialExpired = false;
               }
               else
               {
                  bTrial = true;
                  // Example: a file created on the 1st gives an expiry date of the 31st, so the
                  // trial counts as expired from the 1st of the next month onward.
                  bTrialExpired = sysfi.CreationTime.AddDays(30) < DateTime.Today;
               }
            }
         }
         catch
         {
            // Any I/O or permission error falls back to a running, unexpired trial.
            bTrial = true;
            bTrialExpired = false;
         }
         this.ViewState["TRIALEXPIRED"] = bTrialExpired;
         this.ViewState["TRIAL"] = bTrial;

      }

      protected override void CreateChildControls()
      {
         base.CreateChildControls();
         // Must run before the branch below, because it sets both flags.
         CheckLicense();
         if (bTrialExpired)
         {
            Label l = new Label();
            l.CssClass = "ms-formvalidation";
            l.Text = "Trial Version expired. To purchase Lorlevo Document Identification Number please visit our site: ";
            this.Controls.Add(l);
            HyperLink li = new HyperLink();
            li.Text = "http://www.lorlevo.example";
            li.NavigateUrl = "http://www.lorlevo.example";
            li.CssClass = "ms-formvalidation";
            this.Controls.Add(li);
         }
         else
         {
            this.Controls.Add(mainTable);
            // Escaped so the address can sit inside the SOURCE query parameter; the editor pages
            // get it as their return address.
            String srcURL = Uri.EscapeDataString(SPContext.Current.Site.Url + "/_layouts/ws_autorefconfig.aspx");

            String target = "ws_autorefedit.aspx?ACTION=NEW&SOURCE=" + srcURL;
            TableRow row1 = new TableRow();
            mainTable.Rows.Add(row1);
            TableCell cell = new TableCell();
            row1.Cells.Add(cell);

            Table innerTable = new Table();
            innerTable.Width = Unit.Percentage(100);
            innerTable.CssClass = "ms-menutoolbar";
            TableRow innerRow = new TableRow();
            innerTable.Rows.Add(innerRow);
            TableCell innerCell;

            innerCell = new TableCell();
            innerCell.CssClass = "ms-toolbar";
            innerCell.Text = "New";
            innerCell.Style.Add(HtmlTextWriterStyle.Cursor, "pointer");
            innerCell.Width = Unit.Pixel(50);
            // Clicking the cell navigates to the editor page in NEW mode.
            innerCell.Attributes.Add("onclick", "window.location.href=\"" + target + "\";return false");
            innerRow.Cells.Add(innerCell);

            innerCell = new TableCell();
            innerCell.CssClass = "ms-toolbar";
            // This cell has no click handler and gray text, so it is shown as inactive.
            innerCell.Text = "Edit Global Counter";
            innerCell.Width = Unit.Pixel(150);
            innerCell.Style.Add(HtmlTextWriterStyle.Color, "gray");
            innerRow.Cells.Add(innerCell);

            // An empty trailing cell takes up the remaining toolbar width.
            innerCell = new TableCell();
            innerRow.Cells.Add(innerCell);

            cell.Controls.Add(innerTable);

            row1 = new TableRow();
            mainTable.Rows.Add(row1);
            cell = new TableCell();
            row1.Cells.Add(cell);

            // создаем таблицу, в которой будут отображены данные
            SPGridView grid = new SPGridView();
            grid.AutoGenerateColumns = false;

            // выполняем под привилегиями администратора сайта 
            // чтобы получить доступ к списку настроек
            SPList admList = null;
            // Run elevated so that users without rights on the settings lists can still see them.
            // An SPSite created inside the delegate runs under the process identity.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
               admList = CreateList();

            });

            // создаем источник данных, который указывает список настроек
            // и поля, которые должны быть отображены
            SPDataSource ds = new SPDataSource();

            try
            {
               // The CAML query in SelectCommand keeps only rows whose IsMain is false, so the
               // SYSTEM main-counter row from CreateList never appears in the grid.
               ds.List = admList;
               ds.DataSourceMode = SPDataSourceMode.List;
               ds.IncludeHidden = false;
               ds.Scope = SPViewScope.Recursive;
               //Выбираем только обычные автонумераторы
               ds.SelectCommand = "<Query>\r\n   <Where>\r\n      <Eq>\r\n         <FieldRef Name=\"IsMain\" />\r\n         <Value Type=\"Boolean\">0</Value>\r\n      </Eq>\r\n   </Where>\r\n</Query>";

               // The data source exposes columns by display title, as the "Field Name" binding on
               // the renamed Title field shows, so the ID column is looked up by its title.
               String idFd = admList.Fields.GetFieldByInternalName("ID").Title;

               HyperLinkField editLinkColumn = new HyperLinkField();
               editLinkColumn.HeaderText = " ";
               editLinkColumn.Text = "Edit";
               editLinkColumn.NavigateUrl = "#";
               editLinkColumn.DataNavigateUrlFields = new String[] { idFd };
               // The {0} is replaced with each row's ID. For ID 7 the link becomes
               // ws_autorefedit.aspx?ACTION=EDIT&ID=7&SOURCE=...
               editLinkColumn.DataNavigateUrlFormatString = "ws_autorefedit.aspx?ACTION=EDIT&ID={0}&SOURCE=" + srcURL;
               grid.Columns.Add(editLinkColumn);

               BoundField bound; // переменная для визуализации данных

               // Column order matters: cell 0 is the edit link, and grid_RowDataBound reads cell 1
               // as the URL and cell 2 as the Format.
               bound = new BoundField();
               bound.DataField = "URL";
               bound.HeaderText = "URL";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "Format";
               bound.HeaderText = "Numerator Format";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "Field Name";
               bound.HeaderText = "Numerator Field";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "UseMainCounter";
               bound.HeaderText = "Use Global Counter";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "Counter";
               bound.HeaderText = "Counter Value";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "MinLength";
               bound.HeaderText = "Counter Minimal Length";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "Counter Reset";
               bound.HeaderText = "Reset Counter to 1";
               grid.Columns.Add(bound);

               bound = new BoundField();
               bound.DataField = "YearDigits";
               bound.HeaderText = "Year Digits Count";
               grid.Columns.Add(bound);

               // The handler is attached before DataBind, so it runs for every generated row.
               grid.RowDataBound += new GridViewRowEventHandler(grid_RowDataBound);
               grid.DataSource = ds;
               grid.DataBind();
            }
            finally
            {
               // Disposed only after DataBind, once the rows have been generated.
               if (ds != null)
                  ds.Dispose();
            }

            // Добавляем в нашу ячейку созданную таблицу
            cell.Controls.Add(grid);

            // A trial that has not expired shows the full grid plus a purchase notice.
            if (bTrial)
            {
               //В случае неактивированной версии
               row1 = new TableRow();
               mainTable.Rows.Add(row1);
               cell = new TableCell();
               row1.Cells.Add(cell);
               Label l = new Label();
               l.CssClass = "ms-formvalidation";
               l.Text = "Trial Version. To purchase Lorlevo Auto Numerator please visit our site: ";
               cell.Controls.Add(l);
               HyperLink li = new HyperLink();
               li.Text = "http://www.lorlevo.example";
               li.NavigateUrl = "http://www.lorlevo.example";

               li.CssClass = "ms-formvalidation";
               cell.Controls.Add(li);
            }
         }
      }


      //форматируем вывод нескольких полей
      void grid_RowDataBound(object sender, GridViewRowEventArgs e)
      {
         // Header and footer rows are skipped; only data rows carry URL and Format text.
         if (e.Row.RowType == DataControlRowType.DataRow)
         {
            //Обрезаем реальное имя поля
            int pos = e.Row.Cells[1].Text.IndexOf(',');
            // A URL field value holds the address and the description separated by a comma. Only
            // the address is kept, so "abc, Docs" becomes "abc".
            if (pos >= 0)
               e.Row.Cells[1].Text = e.Row.Cells[1].Text.Substring(0, pos);
            //Подсвечиваем поля
            String fmt = e.Row.Cells[2].Text;
            pos = 0;
            // Each {{name}} placeholder is replaced with a highlighted span. For example
            // "N-{{Year}}" becomes "N-&nbsp;<span ...>Year</span>&nbsp;". The search resumes at
            // the start of the inserted markup and ends when no opening or closing pair remains.
            while (pos <= fmt.Length)
            {
               pos = fmt.IndexOf("{{", pos);
               if (pos < 0) break;
               int pos2 = fmt.IndexOf("}}", pos);
               // An opening {{ with no closing }} after it is left as plain text.
               if (pos2 < 0) break;
               String sT = fmt.Substring(pos + 2, pos2 - pos - 2);
               fmt = fmt.Remove(pos, pos2 + 2 - pos);
               fmt = fmt.Insert(pos, "&nbsp;<span style=\"background-color: #ffff66\">" + sT + "</span>&nbsp;");
            }
            e.Row.Cells[2].Text = fmt;
         }
      }

      //Функция создает список настроек, если его необходимо создать
      private SPList CreateList()
      {
         // Ensures the temporary-data list first. Since this runs inside the elevated delegate, it
         // uses the same identity.
         CreateBackupList();

         // Also stored in admSite, so the site outlives this method; Dispose releases it.
         SPSite site = admSite = new SPSite(SPContext.Current.Site.ID);
         // Allows lists and fields to be created during a GET request.
         site.AllowUnsafeUpdates = true;
         SPWeb web = site.RootWeb;
         web.AllowUnsafeUpdates = true;

         //получаем список всех списков на сайте
         SPListCollection lists = web.Lists;

         // Пытаемся получить справочник
         SPList srcList = null;
         try
         {
            // The indexer throws when no list has this title; that throw is what leads to the
            // catch that creates the list.
            srcList = lists[sConfigName];
            //Проверяем наличие нового поля. Если его нет, то добавля
            if (!srcList.Fields.ContainsField("YearDigits"))
            {
               //Добавляем поле с годом
               srcList.Fields.Add("YearDigits", SPFieldType.Integer, false);
               // The list is saved with its new field before the field is added to the default
               // view.
               srcList.Update();
               //И разрешаем отображать это поле
               SPView spv = srcList.DefaultView;
               SPViewFieldCollection spvfc = spv.ViewFields;
               spvfc.Add("YearDigits");
               spv.Update();

            }
            return srcList;
         }
         catch
         {
            //Список найден, но не обновлен: это не отсутствие списка
            if (srcList != null) throw;
            // Создаем список, если его нет
            // Создаем список для автонумерации
            Guid autoNum_listGuid = lists.Add(sConfigName, "Lorlevo Document Identification Number Settings", SPListTemplateType.GenericList);
            // получаем созданный список
            srcList = web.Lists[autoNum_listGuid];

            //Устанавливаем настройки
            srcList.OnQuickLaunch = false;
            srcList.Update();

            //Меняем заголовок поля имени
            SPField f = srcList.Fields.GetFieldByInternalName("Title");
            // The Title field is shown as "Field Name". The grid binding and the SYSTEM item below
            // both use that display name.
            f.Title = "Field Name";
            f.Update();
            //Добавляем новые поля
            srcList.Fields.Add("URL", SPFieldType.URL, false);
            srcList.Fields.Add("Format", SPFieldType.Text, false);
            srcList.Fields.Add("Counter", SPFieldType.Integer, false);
            srcList.Fields.Add("MinLength", SPFieldType.Integer, false);
            srcList.Fields.Add("Internal Name", SPFieldType.Text, false);
            srcList.Fields.Add("Counter Reset", SPFieldType.Text, false);
            srcList.Fields.Add("Last Reset Date", SPFieldType.DateTime, false);
            srcList.Fields.Add("IsMain", SPFieldType.Boolean, false);
            srcList.Fields.Add("UseMainCounter", SPFieldType.Boolean, false);
            srcList.Fields.Add("YearDigits", SPFieldType.Integer, false);
            // The fields are committed before an item that sets them is added.
            srcList.Update();

            //Добавляем запись для основного счетчика

            SPListItem tmpItem1 = srcList.Items.Add();
            // The single IsMain row holds the main counter, starting at 1 with a minimum length of
            // 0.
            tmpItem1["Field Name"] = "SYSTEM";
            tmpItem1["Counter"] = 1;
            tmpItem1["MinLength"] = 0;
            tmpItem1["IsMain"] = true;
            tmpItem1.Update();

            //Ищем вид по умолчанию
            srcList = web.Lists[autoNum_listGuid];
            SPView newView = srcList.DefaultView;
            SPViewFieldCollection collView = newView.ViewFields;
            //Отображаем в виде
            collView.Add("URL");
            collView.Add("Format");
            collView.Add("Counter");
            collView.Add("MinLength");
            collView.Add("Internal Name");
            collView.Add("Counter Reset");
            collView.Add("Last Reset Date");
            collView.Add("IsMain");
            collView.Add("UseMainCounter");
            collView.Add("YearDigits");
            newView.Update();


            return srcList;
         }
      }


      //Функция создает резервный список, если его необходимо создать
      private void CreateBackupList()
      {
         // A separate SPSite, disposed on both the found path and the created path.
         SPSite site = new SPSite(SPContext.Current.Site.ID);
         site.AllowUnsafeUpdates = true;
         SPWeb web = site.RootWeb;
         web.AllowUnsafeUpdates = true;

         //получаем список всех списков на сайте
         SPListCollection lists = web.Lists;

         // Пытаемся получить справочник
         SPList srcList = null;
         try
         {
            // The same throwing-indexer test; if the list already exists, nothing more is done.
            srcList = lists[sBackupName];
            site.Dispose();
            return;
         }
         catch
         {
            // Создаем список, если его нет
            Guid autoNum_listGuid = lists.Add(sBackupName, "Lorlevo Document Identification Number Temporary Data", SPListTemplateType.GenericList);
            // получаем созданный список
            srcList = web.Lists[autoNum_listGuid];

            //Устанавливаем настройки
            srcList.OnQuickLaunch = false;

            // Counter is a text field here, unlike the integer Counter in the settings list.
            srcList.Fields.Add("Counter", SPFieldType.Text, false);
            srcList.Fields.Add("Reffield", SPFieldType.Text, false);
            srcList.Update();

            srcList = web.Lists[autoNum_listGuid];
            SPView newView = srcList.DefaultView;
            SPViewFieldCollection collView = newView.ViewFields;
            collView.Add("Counter");
            collView.Add("Reffield");
            newView.Update();

            site.Dispose();
         }
      }

      public override void Dispose()
      {
         // Releases the elevated site opened by CreateList. It stays null when an expired trial
         // skips the grid.
         if (admSite != null) admSite.Dispose();
         base.Dispose();
      }
   }

   //Класс для выбора полей из списка в выпадающий список
   [DefaultProperty("Text"),
   ToolboxData("<{0}:SPListFieldsPicker runat=server></{0}:SPListFieldsPicker>")]
   public class SPListFieldsPicker : WebControl, INamingContainer
   {
      protected RadioButtonList rbList;
      private string m_errMsg = string.Empty;

      public SPListFieldsPicker()
      {
         //select & edit
         rbList = new RadioButtonList();
         // A fixed ID keeps the posted selection mapped to this control across postbacks.
         rbList.ID = "rbList";
         // Устанавливаем шрифт
         rbList.Style.Add(HtmlTextWriterStyle.FontFamily, "Verdana, Arial");
         rbList.Style.Add(HtmlTextWriterStyle.FontSize, "12px");
      }

      protected override void CreateChildControls()
      {
         base.CreateChildControls();
         // The radio list is added only when the fields loaded; otherwise only the error label
         // from FillListFields is shown.
         if (FillListFields())
            this.Controls.Add(rbList);
      }

      private bool FillListFields()
      {
         // lstUrl is a full list URL, used both to open the site and to find the list inside it.
         string sURL = this.Page.Request.QueryString["lstUrl"].ToString();
         try
         {
            // The using blocks dispose the web and the site before the method returns.
            using (SPSite oSite = new SPSite(sURL))
            {
               using (SPWeb oWeb = oSite.OpenWeb())
               {
                  // open the list
                  SPList oList = oWeb.GetList(sURL);
                  // get all fields
                  SPFieldCollection oFields = oList.Fields;
                  foreach (SPField field in oFields)
                  {
                     // Hidden and read-only fields are skipped. Of the rest, only SPFieldText
                     // fields are kept, except FileLeafRef and Title.
                     if (!field.Hidden && !field.ReadOnlyField)
                     {
                        if (field.InternalName != "FileLeafRef" && field.InternalName != "Title" && field is SPFieldText)
                        {
                           // Shows the display title, while the posted value is the internal name.
                           ListItem item = new ListItem(field.Title, field.InternalName);
                           rbList.Items.Add(item);
                        }
                     }
                  }
               }
            }
            return true;
         }
         catch
         {
            Label li = new Label();
            // The URL comes from the query string, so it is HTML-encoded before being shown.
            li.Text = "Failed to retreive fields list from " + SPHttpUtility.HtmlEncode(sURL) + ". Please, recheck list url.";
            this.Controls.Add(li);
            return false;
         }
      }

   }
}
