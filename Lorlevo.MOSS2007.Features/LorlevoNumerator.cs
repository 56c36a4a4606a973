/*
 * Gives list items and documents a formatted reference number from a SharePoint item event
 * receiver. Each handler builds the item's full URL and opens the root web of an admin site: the
 * http address in ReceiverData, or else the event's own site. It then picks the entry in the
 * config list whose URL is the longest prefix of the item URL. That entry names the target field,
 * a format with {{COUNTER}}, {{YEAR}}, {{MONTH}} and {{DAY}} tokens, and whether to use its own
 * counter or the shared one on the IsMain entry. ItemAdding sets the number before saving,
 * ItemAdded and ItemUpdated fill an empty field afterwards, and ItemUpdating puts back a value
 * that existed before an edit; for documents, issued numbers are kept in a backup list keyed by
 * URL.
 */
using System; 
using System.Collections.Generic; 
using Microsoft.SharePoint; 
using System.IO;

namespace Lorlevo.MOSS2007.Features
{
    /// <summary>
    /// Every handler first calls CheckLicense inside its elevated delegate, so the two license
    /// flags reflect the marker file at the time of that event.
    /// </summary>
    public class LorlevoNumerator: Microsoft.SharePoint.SPItemEventReceiver 
    {
        /// <summary>
        /// Title of the config list on the admin root web. Its rows carry URL, Internal Name,
        /// Format, Counter, MinLength, YearDigits, UseMainCounter, Counter Reset, Last Reset Date
        /// and IsMain columns, as read below.
        /// </summary>
        const string sConfigName = "Lorlevo AutoRef Config";
        /// <summary>
        /// Title of the backup list on the admin root web. Its rows hold Title (full item URL),
        /// Reffield (target field internal name) and Counter (the formatted number, not the raw
        /// integer). Every handler returns at once for events raised on this list.
        /// </summary>
        const string sBackupName = "Lorlevo AutoRef Data";
        /// <summary>
        /// Static, so one lock object is shared by every receiver instance in the worker process.
        /// ItemAdding holds it around the counter read, increment and save.
        /// </summary>
        static readonly object oCounterLock = new object();

        /// <summary>
        /// True when running in trial mode; it is only written to the log.
        /// </summary>
        protected bool bTrial;
        /// <summary>
        /// When true, ItemAdding writes the text "Trial expired" into the target field instead of a
        /// number, and the other three handlers return without doing anything.
        /// </summary>
        protected bool bTrialExpired;

        /// <summary>
        /// Sets both flags from a marker file in the system directory. No file means an expired
        /// trial. A file of exactly three bytes means full mode. Any other length means trial,
        /// expired once the creation time plus 30 days is before today: a file created at 10:00 on
        /// the 1st of a 31-day month gives the 31st at 10:00, which is not before midnight of the
        /// 31st, so the trial ends on the 1st of the next month. Any exception while reading gives
        /// an expired trial.
        /// </summary>
        private void CheckLicense()
        {
            try
            {
               string spath=System.Environment.SystemDirectory+"\\syswan.tsp";
               if(!File.Exists(spath))
               {
                   bTrialExpired = true;
                   bTrial = true;
               }
               else
               {
                   FileInfo fi=new FileInfo(spath);
                   // Only the byte count is checked; the contents of the file are never read.
                   if (fi.Length == 3)
                   {
                       bTrial = false;
                       bTrialExpired = false;
                   }
                   else
                   {
                       bTrial = true;
                       bTrialExpired = (fi.CreationTime.AddDays(30) < DateTime.Today);
                   }
               }
            }
            catch
            {
                bTrial = true;
                bTrialExpired = true;
            }
        }

        /// <summary>
        /// Returns at once when bLog is false, so callers can pass their logging flag through
        /// without checking it. Otherwise it appends one line with the local time to a fixed file
        /// path. FileShare.ReadWrite lets several handlers append to the file at the same time. The
        /// FileStream constructor throws if the folder does not exist, and that exception reaches
        /// the caller.
        /// </summary>
        private void WriteToLog(string sInfo, bool bLog)
        {
            if (!bLog) return;
            FileStream oFile = new FileStream("c:\\LorlevoLogs\\websioautonum.log", FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter oWriter = new StreamWriter(oFile);
            oWriter.WriteLine(DateTime.Now.ToString() + ":   " + sInfo);
            oWriter.Flush();
            oWriter.Close();
            oFile.Close();
        }

        /// <summary>
        /// Returns the server-relative root address of a list, derived from its default view URL.
        /// Callers pass the result to SPSite.MakeFullUrl, so plain list items are matched against
        /// config URLs by their list address rather than a per-item address.
        /// </summary>
        private string ListUrl(SPList oList)
        {
            string defaultViewUrl = oList.DefaultViewUrl;
            if (oList is SPDocumentLibrary && defaultViewUrl.Contains("/Forms/"))
            {
                // For a library the default view lives under "Forms", so cutting just before the
                // last "Forms/" and then dropping the trailing slash leaves the library root. For
                // example "/sites/a/Docs/Forms/AllItems.aspx" becomes "/sites/a/Docs". The offset
                // of 1 skips the slash in front of "Forms".
                int iPos = defaultViewUrl.LastIndexOf("/Forms/") + 1;
                defaultViewUrl = defaultViewUrl.Remove(iPos);
                if (defaultViewUrl.EndsWith("/"))
                {
                    defaultViewUrl = defaultViewUrl.Remove(defaultViewUrl.LastIndexOf("/"));
                }
            }
            else
            {
                // For a plain list, or a library whose default view is not under "Forms", the
                // default view page sits directly in the list folder, so removing the last
                // segment leaves the list address. For example
                // "/sites/a/Lists/Tasks/AllItems.aspx" becomes "/sites/a/Lists/Tasks".
                int iPos = defaultViewUrl.LastIndexOf("/");
                defaultViewUrl = defaultViewUrl.Remove(iPos);
            }
            return defaultViewUrl;
        }

        private SPSite GetAdmSite(SPItemEventProperties properties)
        {

            if (properties.ReceiverData.ToLower().StartsWith("http://"))
                return new SPSite(properties.ReceiverData.ToLower());
             else 
                return new SPSite(properties.SiteId);
       }

        /// <summary>
        /// Returns the formatted number saved earlier for the URL sHREF, or "" when the backup list
        /// is missing or has no row with that Title. On a match it also copies Reffield into
        /// sRefField; a failure to read that column leaves sRefField unchanged. Callers treat "" as
        /// "compute a new number".
        /// </summary>
        private string GetBackupCounter(SPWeb admWeb, string sHREF, ref string sRefField)
        {
            SPList oList = null;
            try { 
               oList = admWeb.Lists[sBackupName];
            }
            catch
            {
            }
            if (oList == null) return "";
            SPQuery oQuery = new SPQuery();
            // SecurityElement.Escape turns characters such as & and < in the URL into XML entities
            // so the CAML stays well formed.
            oQuery.Query = 
    @"<Where>
      <Eq>
         <FieldRef Name=""Title"" />
         <Value Type=""Text"">" + System.Security.SecurityElement.Escape(sHREF) + @"</Value>
      </Eq>
   </Where>";
            SPListItemCollection items = oList.GetItems(oQuery);
            if (items.Count > 0)
            {
                try
                {
                    sRefField = items[0]["Reffield"].ToString();
                }
                catch
                {
                }
                // Only the first matching row is used if several rows share a URL.
                return items[0]["Counter"].ToString();
            }
            
            return "";

        }

        /// <summary>
        /// Adds one backup row for a document and trims the list. Event firing is off for the whole
        /// body, and the finally turns it back on for every exit, including the early return when
        /// the list is missing. An exception in the body is logged and swallowed, so a failed
        /// backup never stops the calling handler.
        /// </summary>
        private void AddBackupCounter(SPWeb admWeb, string sHREF, string sCounter, string sRefField, bool bLog)
        {
            base.DisableEventFiring();

            try
            {
                SPList oList = null; 
                try 
                { 
                   oList = admWeb.Lists[sBackupName]; 
                }
              catch
                {
                    WriteToLog("List " + sBackupName + " not found on site " + admWeb.Url, true);
                }
                if (oList == null)
                {
                   WriteToLog("List " + sBackupName + " not found on site " + admWeb.Url, true);
                    return;
                }
                // Lets the elevated code write to the admin web's list without a form digest.
                admWeb.AllowUnsafeUpdates = true;
                try
                {
                    SPListItem oAdmItem = oList.Items.Add();
                    oAdmItem["Title"] = sHREF;
                    oAdmItem["Reffield"] = sRefField;
                    oAdmItem["Counter"] = sCounter;
                    oAdmItem.Update();
                }
                catch (Exception ex)
                {
                    WriteToLog("AddBackupCounter. Add record to List " + sBackupName + " failed: " + ex.Message, true);
                }
                // Rows sorted oldest first by Created. When the new row makes six, the oldest is
                // deleted, so with one row added per call the list holds at most five numbers.
                SPQuery q = new SPQuery();
                q.Query = 
    @"<OrderBy>
      <FieldRef Name=""Created""/>
   </OrderBy>";
              SPListItemCollection items = oList.GetItems(q);
              if (items.Count > 5) items[0].Delete();
           
            }
            catch(Exception ex)
            {
                WriteToLog("AddBackupCounter failed: " + ex.Message, true);
                return;
            }
            
            finally
            {
                base.EnableEventFiring();
            }
            // Reached only when the body did not return early or throw.
            WriteToLog("AddBackupCounter. Record successfully added to list on site " + admWeb.Url, bLog);
        }

        /// <summary>
        /// Runs before a new item is saved, so the number goes into AfterProperties and is stored
        /// with the item. Logging is on only when ReceiverData is exactly "LOG".
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            bool bLog = properties.ReceiverData == "LOG";

            base.ItemAdding(properties);

            string sDispName = "";

            bool bDocument = false;

            if (properties.ListTitle == sBackupName) return;

            // The delegate runs under the application pool identity, so the admin site's lists can
            // be read and written whatever the current user's rights. A return inside the delegate
            // ends the handler and leaves the item without a number.
            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                CheckLicense();
 
                WriteToLog(properties.ListTitle + "-ItemAdding: Start.", bLog);
                if (bTrial) WriteToLog(properties.ListTitle + "-ItemAdding: Trial Version", bLog);
                if (bTrialExpired) WriteToLog(properties.ListTitle + "-ItemAdding: Trial Version Expired", bLog);
       
                string sField = "";
                bool bNumbered = false;
                try
                {
                    string format = "";
                    int iCounter = 1, iLen = 0, iYearDigits = 4;
                    SPList oList = null;
                    SPListItem oItem = null;
                    int iLength = 0;

                    // For a document AfterUrl holds its web-relative path, which becomes a full
                    // file URL below; for a plain list item it is empty, so the list's root
                    // address is used instead.
                    string sHREF = properties.AfterUrl;
                    // This site and web are opened only to resolve the URL and are closed before
                    // the admin site is opened.
                    using (SPSite osite = new SPSite(properties.WebUrl))
                    {
                        using (SPWeb oweb = osite.OpenWeb())
                        {
                            if (string.IsNullOrEmpty(sHREF))
                            {
                                SPList oEventList = oweb.Lists[properties.ListId];
                                sHREF = ListUrl(oEventList);
                                sHREF = osite.MakeFullUrl(sHREF);
                            }
                            else
                            {
                                string sWebUrl = oweb.Url;
                                if (!sWebUrl.EndsWith("/")) sWebUrl += "/";
                                sHREF = sWebUrl + sHREF;
                                // Marks the event as a document so that a number can be looked up
                                // in and saved to the backup list by its file URL.
                                bDocument = true; 
                            }
                        }
                    }
                    
                    
                    WriteToLog(properties.ListTitle + "-ItemAdding: Item URL: " + sHREF, bLog);

                    string sBackupCounter = "";

                    // The lookup of the counter, its increment and its write-back must happen as
                    // one step. If two additions interleaved, both could read the same counter.
                    // The lock is shared by all receiver instances in the process.
                    lock (oCounterLock)
                    {
                        using (SPSite oAdmSite = GetAdmSite(properties))
                        {

                            using (SPWeb admweb = oAdmSite.RootWeb)
                            {
                                // A document whose URL already has a saved number reuses it, and
                                // sField is taken from the backup row, so the config lookup is
                                // skipped.
                                if (bDocument) sBackupCounter = GetBackupCounter(admweb, sHREF, ref sField);

                                if (sBackupCounter == "")
                                {

                                    try
                                    {
                                        // If the config list is missing, the delegate returns and
                                        // the item is saved without a number.
                                        oList = admweb.Lists[LorlevoNumerator.sConfigName];
                                    }
                                    catch (Exception ex)
                                    {
                                        WriteToLog(properties.ListTitle + "-ItemAdding: Lorlevo AutoRef Config List not found: " + ex.Message, bLog);
                                        return;
                                    }
                                    if (oList == null)
                                    {
                                        WriteToLog(properties.ListTitle + "-ItemAdding: Lorlevo AutoRef Config List not found", bLog);
                                        return;
                                    }
                                    WriteToLog(properties.ListTitle + "-ItemAdding: Before search config item", bLog);
                                    WriteToLog("-ItemAdding. search config item: Configuration site: " + admweb.Url, bLog);
                                    WriteToLog("-ItemAdding.search config item: Configuration list: " + oList.Title, bLog);
                                    WriteToLog("-ItemAdding.search config item: Configuration list items count: " + oList.ItemCount.ToString(), bLog);
                                    foreach (SPListItem item in oList.Items)
                                    {
                                        string s = "";
                                        if (item["IsMain"] != null && (bool)(item["IsMain"]))
                                        {
                                            WriteToLog("-ItemAdding.search config item: Main record.", bLog);
                                            continue;
                                        }
                                        string ss = item["URL"].ToString();
                                        WriteToLog("-ItemAdding.search config item: Config item URL:" + ss, bLog);
                                        // A URL column value may read "address, description"; only
                                        // the text before the first comma is compared. A comma at
                                        // position 0 gives iPos 0, so the whole string is used.
                                        int iPos = ss.IndexOf(',');
                                        if (iPos > 0) s = ss.Substring(0, iPos).ToLower();
                                        else s = ss.ToLower();
                                        WriteToLog("-ItemAdding.search config item: Config item URL to compare: " + s, bLog);
                                        WriteToLog("-ItemAdding.search config item: Compare with URL: " + sHREF, bLog);
                                        if (sHREF.ToLower().StartsWith(s))
                                        {
                                            WriteToLog("-ItemAdding.search config item: Item URL starts with Config URL", bLog);
                                            WriteToLog("-ItemAdding.search config item: Config URL length: " + s.Length.ToString(), bLog);
                                            WriteToLog("-ItemAdding.search config item: Current length: " + iLength.ToString(), bLog);
                                            if (s.Length > iLength)
                                            {
                                                 WriteToLog("-ItemAdding.search config item: Item URL starts with Config URL and Config URL length greater than current length", bLog);
                                                iLength = s.Length;
                                                oItem = item;
                                                WriteToLog("-ItemAdding.search config item: config item defined.", bLog);
                                            }
                                            else
                                            {
                                                WriteToLog("-ItemAdding.search config item: Config URL length less or equal than current length", bLog);
                                            }
                                        }
                                        else
                                        {
                                            WriteToLog("-ItemAdding.search config item: Item URL doesn't start with Config URL", bLog);
                                        }
                                    }

                                    WriteToLog(properties.ListTitle + "-ItemAdding: After search config item", bLog);
                                    // No matching entry means this list is not numbered, and the
                                    // item is saved unchanged.
                                    if (oItem == null)
                                    {
                                        WriteToLog(properties.ListTitle + "-ItemAdding: config item for this record not found", bLog);
                                        return;
                                    }
                                    WriteToLog(properties.ListTitle + "-ItemAdding: Config item: Field = " + oItem["Field Name"].ToString(), bLog);
                                    WriteToLog(properties.ListTitle + "-ItemAdding: Config item: URL = " + oItem["URL"].ToString(), bLog);
                                    WriteToLog(properties.ListTitle + "-ItemAdding: Config item: Format = " + oItem["Format"].ToString(), bLog);

                                    // Internal name of the column that receives the number;
                                    // AfterProperties is keyed by it.
                                    sField = oItem["Internal Name"].ToString();

                                    // The event's own web is opened to read the column's display
                                    // name, which is used in the log, and is disposed in the
                                    // finally on every path.
                                    SPWeb web = properties.OpenWeb();
                                    SPList list = web.Lists[properties.ListId];
                                    SPField fld;
                                    try
                                    {
                                        fld = list.Fields.GetFieldByInternalName(sField);
                                        sDispName = fld.Title;
                                        if (fld == null)
                                        {
                                            WriteToLog(properties.ListTitle + "-ItemAdding: List doesnot contain field " + sField, bLog);
                                            return;
                                        }
                                    }
                                    catch
                                    {
                                        WriteToLog(properties.ListTitle + "-ItemAdding: List doesnot contain field " + sField, bLog);
                                        return;
                                    }
                                    finally
                                    {
                                        web.Dispose();
                                    }

                                    // An expired trial writes placeholder text and returns before
                                    // any counter is read or advanced.
                                    if (bTrialExpired)
                                    {
                                        properties.AfterProperties[sField] = "Trial expired";
                                        return;
                                    }

                                    format = oItem["Format"].ToString();
                                    try
                                    {
                                        // A value that cannot be converted falls back to 4. An
                                        // empty value converts to 0, and any value other than 2
                                        // keeps the four-digit year.
                                        iYearDigits = Convert.ToInt32(oItem["YearDigits"]);
                                    }
                                    catch
                                    {
                                        iYearDigits = 4;
                                    }

                                    // Needed for the counter writes on the admin web that follow.
                                    admweb.AllowUnsafeUpdates = true;
                                    // With UseMainCounter the shared counter on the IsMain entry
                                    // is used, and its MinLength sets the padding. Otherwise this
                                    // entry's own counter is used: GetCounter returns the number
                                    // to issue and the entry stores that number plus one, so a
                                    // stored Counter of 7 issues 7 and leaves 8.
                                    if (oItem["UseMainCounter"] != null && (bool)(oItem["UseMainCounter"]))
                                    {
                                        iCounter = GetGlobalCounter(oList, ref iLen);
                                    }
                                    else
                                    {
                                        if (oItem["MinLength"] != null) iLen = Convert.ToInt32(oItem["MinLength"]);
                                        iCounter = GetCounter(oItem);
                                        oItem["Counter"] = iCounter + 1;
                                        oItem.Update();
                                    }
                                }
                            }
                        }
                    }
                    // An empty sBackupCounter means a fresh number was computed inside the lock;
                    // otherwise the saved number for this document is reused.
                    if (sBackupCounter == "")
                    {
                        // Left-pads with zeros to the minimum length: a counter of 42 with a
                        // MinLength of 5 gives "00042". A longer counter is not cut.
                        string sCnt = iCounter.ToString();
                        while (sCnt.Length < iLen) sCnt = "0" + sCnt;
                        // Month and day are padded to two digits, and with YearDigits 2 only the
                        // last two digits of the year are kept.
                        string sMonth = DateTime.Now.Month.ToString();
                        if (sMonth.Length < 2) sMonth = "0" + sMonth;
                        string sDay = DateTime.Now.Day.ToString();
                        if (sDay.Length < 2) sDay = "0" + sDay;
                        string sYear = DateTime.Now.Year.ToString();
                        if (iYearDigits == 2) sYear = sYear.Substring(2);

                        // Each token is replaced wherever it appears; for example, the format
                        // "{{MONTH}}/{{COUNTER}}" in month 3 with counter "0042" gives "03/0042".
                        // Text with no tokens comes out unchanged.
                        string sRes = format.Replace("{{COUNTER}}", sCnt).Replace("{{YEAR}}", sYear).Replace("{{MONTH}}", sMonth).Replace("{{DAY}}", sDay);
                        properties.AfterProperties[sField] = sRes;
                        // Set before the backup write so that a later exception does not overwrite
                        // the number with the error text.
                        bNumbered = true;
                        if (bDocument)
                        {
                           using (SPSite oAdmSite = GetAdmSite(properties))
                            {
                                using (SPWeb admweb = oAdmSite.RootWeb)
                                {
                                    // Saving the number under the file URL lets later events for
                                    // the same document, such as ItemAdded or a re-upload to the
                                    // same URL, reuse it instead of issuing another.
                                    AddBackupCounter(admweb, sHREF, sRes, sField, bLog);

                                }
                            }
                        }
                        WriteToLog(properties.ListTitle + "-ItemAdding: property " + sDispName + " set to value " + sRes, bLog);
                    }
                    else
                    {
                        // sField was filled from the backup row's Reffield by GetBackupCounter.
                        properties.AfterProperties[sField] = sBackupCounter;
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog(properties.ListTitle + "-ItemAdded: Global Exception: " + ex.Message, bLog);
                    // On a failure before the number is set, the target field receives the
                    // exception text, so the problem is visible on the item itself.
                    if (!bNumbered) properties.AfterProperties[sField] = ex.Message;
                }
            }
            );

        }

        /// <summary>
        /// Runs after the item is saved and shares its work with ItemUpdated through
        /// ItemAddedUpdated.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);
            ItemAddedUpdated("ItemAdded", properties);
        }

        /// <summary>
        /// Issues the next number from the shared counter on the config entry flagged IsMain. If no
        /// such entry exists, one is created with MinLength 0 and a count starting at 0, so the
        /// first number is 1. Otherwise its Counter is read; if that fails, the error is logged and
        /// 0 is returned without saving. The incremented value is saved and returned, so this
        /// stored counter holds the last number issued: a stored 41 returns 42 and stores 42. iLen
        /// is reset to 0 first and then taken from the entry's MinLength.
        /// </summary>
        private int GetGlobalCounter(SPList oList, ref int iLen)
        {
            int iCounter = 0;
            SPListItem oMainItem;
            iLen = 0;
            SPQuery oQuery = new SPQuery();
            // In CAML a Boolean value of 1 matches true, so this selects entries whose IsMain is
            // set.
            oQuery.Query =
@"<Where>
      <Eq>
         <FieldRef Name=""IsMain"" />
         <Value Type=""Boolean"">1</Value>
      </Eq>
   </Where>";
            SPListItemCollection items = oList.GetItems(oQuery);
            if (items.Count == 0)
            {
                oMainItem = oList.Items.Add();
                oMainItem["Field Name"] = "SYSTEM";
                oMainItem["IsMain"] = true;
                
                oMainItem["MinLength"] = 0;
            }
            else
            { 
                oMainItem = items[0];
                try
                {
                    iCounter = Convert.ToInt32(oMainItem["Counter"].ToString());
                }
                catch (Exception ex)
                {
                    WriteToLog(oMainItem.Url + "-GetGlobalCounter: Cannot read current Global Counter from admin item: " + ex.Message, true);
                    return 0;
                }
                if (oMainItem["MinLength"] != null)
                    iLen =Convert.ToInt32 (oMainItem["MinLength"]);
            }
            iCounter++;
            
            oMainItem["Counter"] = iCounter;
            oMainItem.Update();

            return iCounter;
        }

        /// <summary>
        /// Returns the number to issue from an entry's own counter, applying its reset rule. The
        /// caller saves the returned value plus one and calls Update, which also saves any Last
        /// Reset Date set here. If Counter cannot be read, the error is logged and 0 is returned.
        /// </summary>
        private int GetCounter(SPListItem admItem)
        {
            int iCounter=0;
             try
            {
                iCounter = Convert.ToInt32(admItem["Counter"].ToString());
            }
            catch (Exception ex)
            {
                WriteToLog(admItem.Url + "-GetCounter: Cannot read current Counter from admin item: " + ex.Message, true);
                return 0;
            }
            // A missing rule or the text "never" keeps the counter running without resets.
            if (admItem["Counter Reset"] != null && admItem["Counter Reset"].ToString().ToLower() != "never")
            {
                // The first time a reset rule is seen, the reset date is stamped and the sequence
                // starts at 1.
                if (admItem["Last Reset Date"] == null)
                {
                    admItem["Last Reset Date"] = DateTime.Now;
                    return 1;
                }
           
                DateTime dt = Convert.ToDateTime(admItem["Last Reset Date"]);
                string sReset = admItem["Counter Reset"].ToString().ToLower();
                // Rule text is compared in lower case. A value that matches no case leaves the
                // counter as read, with no reset.
                switch (sReset)
                {
                    case "each day":
                        // The whole date is compared, so the counter resets when the date changes;
                        // the month rule compares the year as well as the month.
                        if (DateTime.Now.Date != dt.Date) iCounter = 1;
                        break;
                    case "each month":
                        // Example: with "each month", a last reset in the previous month and a
                        // stored 57, this returns 1 and the caller stores 2.
                        if (DateTime.Now.Month != dt.Month || DateTime.Now.Year != dt.Year) iCounter = 1;
                        break;
                    case "each year":
                        if (DateTime.Now.Year != dt.Year) iCounter = 1;
                        break;
                }
                // The date is refreshed whenever the value to issue is 1, which also happens when
                // the stored counter is simply 1.
                if (iCounter == 1) admItem["Last Reset Date"] = DateTime.Now;
            }
            return iCounter;
        }

        /// <summary>
        /// Runs after an update is saved; the same logic as ItemAdded applies, so an item whose
        /// number field is still empty gets one.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);
            ItemAddedUpdated("ItemUpdated", properties);
        }

        /// <summary>
        /// Shared after-event logic, run after the item is stored. It uses the same config lookup
        /// as ItemAdding and then looks at the saved item. If the field had a value before the
        /// event and the item's field is now empty, the old value is written back. If both the old
        /// value and the current field are empty, a number is issued or taken from the backup list.
        /// Both writes use SystemUpdate with event firing off.
        /// </summary>
        private void ItemAddedUpdated(string src, SPItemEventProperties properties)
        {
            bool bLog = properties.ReceiverData == "LOG";

            string sField = "";
            string sDispName = "";
            bool bDocument = false;

            if (properties.ListTitle == sBackupName) return;

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                CheckLicense();

                WriteToLog(properties.ListTitle + "-" + src + ": Start.", bLog);
                if (bTrial) WriteToLog(properties.ListTitle + "-" + src + ": Trial Version", bLog);
                if (bTrialExpired) WriteToLog(properties.ListTitle + "-" + src + ": Trial Version Expired", bLog);

                // An expired trial does nothing after the event, unlike ItemAdding, which writes
                // placeholder text.
                if (bTrialExpired) return;

                SPList oList = null;
                SPListItem oItem = null;
                int iLength = 0;
                string sHREF = properties.AfterUrl;
                using (SPSite osite = new SPSite(properties.WebUrl))
                {
                    using (SPWeb oweb = osite.OpenWeb())
                    {
                        if (string.IsNullOrEmpty(sHREF))
                        {
                            SPList oEventList = oweb.Lists[properties.ListId];
                            sHREF = ListUrl(oEventList);
                            sHREF = osite.MakeFullUrl(sHREF);
                        }
                        else
                        {
                            string sWebUrl = oweb.Url;
                            if (!sWebUrl.EndsWith("/")) sWebUrl += "/";
                            sHREF = sWebUrl + sHREF;
                            bDocument = true; 
                        }
                    }
                }
                
                
                WriteToLog(src + ": Item URL: " + sHREF, bLog);

                // Same config lookup as ItemAdding. This site and web stay open until the end so
                // that oList and oItem remain usable.
                using (SPSite osite = GetAdmSite(properties))
                {
                    using (SPWeb oweb = osite.RootWeb)
                    {
                        try
                        {
                            oList = oweb.Lists[LorlevoNumerator.sConfigName];
                        }
                        catch (Exception ex)
                        {
                            WriteToLog(properties.ListTitle + "-" + src + ": Lorlevo AutoRef Config List not found: " + ex.Message, bLog);
                            return;
                        }
                        if (oList == null)
                        {
                            WriteToLog(properties.ListTitle + "-" + src + ": Lorlevo AutoRef Config List not found", bLog);
                            return;
                        }
                // The config list and its items are used while its site and web are open.
                WriteToLog(properties.ListTitle + "-" + src + ": Before search config item", bLog);
                // Same longest-prefix match as in ItemAdding, without the step-by-step logging.
                foreach (SPListItem item in oList.Items)
                {
                    string s = "";
                    if (item["IsMain"] != null && (bool)(item["IsMain"]))
                    {
                        continue;
                    }
                    string ss = item["URL"].ToString();
                    int iPos = ss.IndexOf(',');
                    if (iPos > 0) s = ss.Substring(0, iPos).ToLower();
                    else s = ss.ToLower();
                    if (sHREF.ToLower().StartsWith(s))
                    {
                        if (s.Length > iLength)
                        {
                            iLength = s.Length;
                            oItem = item;
                        }
                    }
                }
                WriteToLog(properties.ListTitle + "-" + src + ": After search config item", bLog);
                if (oItem == null)
                {
                    WriteToLog(properties.ListTitle + "-" + src + ": config item for this record not found", bLog);
                    return;
                }
                WriteToLog(properties.ListTitle + "-" + src + ": Config item: Field = " + oItem["Field Name"].ToString(), bLog);
                WriteToLog(properties.ListTitle + "-" + src + ": Config item: URL = " + oItem["URL"].ToString(), bLog);
                WriteToLog(properties.ListTitle + "-" + src + ": Config item: Format = " + oItem["Format"].ToString(), bLog);

                sField = oItem["Internal Name"].ToString();
                // sDispName is needed here because properties.ListItem and BeforeProperties are
                // read by display name as well as by internal name.
                SPWeb web = properties.OpenWeb();
                SPList list = web.Lists[properties.ListId];
                SPField fld;
                try
                {
                    fld = list.Fields.GetFieldByInternalName(sField);
                    sDispName = fld.Title;
                    if (fld == null)
                    {
                        WriteToLog(properties.ListTitle + "-" + src + ": List doesnot contain field " + sField, bLog);
                        return;
                    }
                }
                catch
                {
                    WriteToLog(properties.ListTitle + "-" + src + ": List doesnot contain field " + sField, bLog);
                    return;
                }
                finally
                {
                    web.Dispose();
                }

                try
                {
 

                    if (properties.BeforeProperties[sDispName] == null)
                        WriteToLog(src + ": Before Properties[" + sDispName + "] is null", bLog);
                    else
                        WriteToLog(src + ": Before Properties[" + sDispName + "] = " + properties.BeforeProperties[sDispName].ToString(), bLog);
                    if (properties.ListItem[sDispName] == null)
                        WriteToLog(src + ": properties.ListItem[" + sDispName + "] is null", bLog);
                    else
                        WriteToLog(src + ": properties.ListItem[" + sDispName + "] = " + properties.ListItem[sDispName].ToString(), bLog);

                    if (properties.BeforeProperties[sField] == null)
                        WriteToLog(src + ": Before Properties[" + sField + "] is null", bLog);
                    else
                        WriteToLog(src + ": Before Properties[" + sField + "] = " + properties.BeforeProperties[sField].ToString(), bLog);
                    if (properties.ListItem[sField] == null)
                        WriteToLog(src + ": properties.ListItem[" + sField + "] is null", bLog);
                    else
                        WriteToLog(src + ": properties.ListItem[" + sField + "] = " + properties.ListItem[sField].ToString(), bLog);
                    // && binds tighter than ||, so this holds when either the display-name key or
                    // the internal-name key has a non-blank value before the event.
                    if (properties.BeforeProperties[sDispName] != null && properties.BeforeProperties[sDispName].ToString().Trim() != "" ||
                        properties.BeforeProperties[sField] != null && properties.BeforeProperties[sField].ToString().Trim() != "")
                    {
                        WriteToLog(src + ": Block before properties is not empty", bLog);
                        // в before properties есть кто-то. присваиваем display name

                        string s = "";
                        // The display-name value is used unless it is null, in which case the
                        // internal-name value is taken.
                        if (properties.BeforeProperties[sDispName] == null)
                            s = properties.BeforeProperties[sField].ToString();
                        else
                            s = properties.BeforeProperties[sDispName].ToString();

                        SPListItem sli = properties.ListItem;
                        // The old value is written only when the field is empty now, so a value
                        // already on the item is kept.
                        if (sli[sDispName] == null || sli[sDispName].ToString() == "")
                        {
                            // With firing off, the SystemUpdate below does not raise ItemUpdated
                            // again, which would run this method in a loop.
                            base.DisableEventFiring();
                            try
                            {
                                sli[sDispName] = s;
                                // SystemUpdate(false) saves without changing Modified or Editor
                                // and without creating a new version.
                                sli.SystemUpdate(false);

                                WriteToLog(src + ": property set to value " + s, bLog);
                            }
                            catch (Exception ex)
                            {
                                WriteToLog(properties.ListTitle + "-" + src + ": Error updating item: " + ex.Message, bLog);
                            }
                            finally
                            {
                                base.EnableEventFiring();
                            }
                        }
                    }
                    else if (
                        (properties.ListItem[sDispName] == null || properties.ListItem[sDispName].ToString() == "") &&
                        (properties.ListItem[sField] == null || properties.ListItem[sField].ToString() == "")
                    )
                    {
                        WriteToLog(src + ": Block before properties is empty and property on item is empty", bLog);
                        //in before properties нет никого и display по элементу пуст
                        string sRefField = "";
                        string sBackupCounter = "";
                        // oItem.Web is the admin root web that holds the config list, so the
                        // backup list is read from the same site as in ItemAdding.
                        if (bDocument) sBackupCounter = GetBackupCounter(oItem.Web, sHREF, ref sRefField);
                        if (sBackupCounter == "")
                        {
                            string format = oItem["Format"].ToString();
                            int iYearDigits;
                            try
                            {
                                iYearDigits = Convert.ToInt32(oItem["YearDigits"]);
                            }
                            catch
                            {
                                iYearDigits = 4;
                            }

                            int iLen = 0;
                            // Allows the counter writes on the admin web that follow.
                            oItem.Web.AllowUnsafeUpdates = true;
                            int iCounter = 0;
                            if (oItem["UseMainCounter"] != null && (bool)(oItem["UseMainCounter"]))
                            {
                                iCounter = GetGlobalCounter(oList, ref iLen);
                            }
                            else
                            {
                                if (oItem["MinLength"] != null) iLen = Convert.ToInt32(oItem["MinLength"]);
                                iCounter = GetCounter(oItem);
                                oItem["Counter"] = iCounter + 1;
                                oItem.Update();
                            }

                            string sCnt = iCounter.ToString();
                            while (sCnt.Length < iLen) sCnt = "0" + sCnt;
                            string sMonth = DateTime.Now.Month.ToString();
                            if (sMonth.Length < 2) sMonth = "0" + sMonth;
                            string sDay = DateTime.Now.Day.ToString();
                            if (sDay.Length < 2) sDay = "0" + sDay;
                            string sYear = DateTime.Now.Year.ToString();
                            if (iYearDigits == 2) sYear = sYear.Substring(2);

                            sBackupCounter = format.Replace("{{COUNTER}}", sCnt).Replace("{{YEAR}}", sYear).Replace("{{MONTH}}", sMonth).Replace("{{DAY}}", sDay);
                            // The number is saved under the file URL so that later events for this
                            // document reuse it.
                            if (bDocument) AddBackupCounter(oItem.Web, sHREF, sBackupCounter, sField, bLog);
                        }

                        // The number, whether new or reused, is written under the column's display
                        // name.
                        SPListItem sli = properties.ListItem;

                        base.DisableEventFiring();
                        
                        try
                        {
                            sli[sDispName] = sBackupCounter;
                            sli.SystemUpdate(false);
                            WriteToLog("ItemUpdated: property set to value " + sBackupCounter, bLog);
                        }
                        catch (Exception ex)
                        {
                            WriteToLog(properties.ListTitle + "-" + src  + ": Error updating item: " + ex.Message, bLog);
                        }
                        finally
                        {
                            base.EnableEventFiring();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged; the item stays as it was saved.
                    WriteToLog(properties.ListTitle + "-" + src + ": Error: " + ex.Message, bLog);
                }
                    }
                }
            }
            );
        }

        /// <summary>
        /// Runs before an update is saved. When the number field had a value before the edit, that
        /// value is copied into AfterProperties, so the edit cannot change or clear the number. It
        /// uses the same config lookup as the other handlers and returns when the trial has
        /// expired.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            base.ItemUpdating(properties);

            if (properties.ListTitle == sBackupName) return;

            bool bLog = properties.ReceiverData == "LOG";

            string sField = "";
            string sDispName = "";

            Microsoft.SharePoint.SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                CheckLicense();
 
                WriteToLog(properties.ListTitle + "-ItemUpdating: Start.", bLog);
                if (bTrial) WriteToLog(properties.ListTitle + "-ItemUpdating: Trial Version", bLog);
                if (bTrialExpired) WriteToLog(properties.ListTitle + "-ItemUpdating: Trial Version Expired", bLog);

                if (bTrialExpired) return;

                SPList oList = null;
                SPListItem oItem = null;
                int iLength = 0;

                string sHREF = properties.AfterUrl;
                using (SPSite osite = new SPSite(properties.WebUrl))
                {
                    using (SPWeb oweb = osite.OpenWeb())
                    {
                        if (string.IsNullOrEmpty(sHREF))
                        {
                            SPList oEventList = oweb.Lists[properties.ListId];
                            // An update to an item in the config list itself, such as a counter
                            // write, is not processed.
                            if (oEventList.Title == sConfigName) return;
                            sHREF = ListUrl(oEventList);
                            sHREF = osite.MakeFullUrl(sHREF);
                        }
                        else
                        {
                            string sWebUrl = oweb.Url;
                            if (!sWebUrl.EndsWith("/")) sWebUrl += "/";
                            sHREF = sWebUrl + sHREF;
                        }
                    }
                }
                
                WriteToLog("ItemUpdating: Item URL: " + sHREF, bLog);


                using (SPSite osite = GetAdmSite(properties))
                {
                    using (SPWeb oweb = osite.RootWeb)
                    {
                        try
                        {
                            oList = oweb.Lists[LorlevoNumerator.sConfigName];
                        }
                        catch (Exception ex)
                        {
                            WriteToLog(properties.ListTitle + "-ItemUpdating: Lorlevo AutoRef Config List not found: " + ex.Message, bLog);
                            return;
                        }
                        if (oList == null)
                        {
                            WriteToLog(properties.ListTitle + "-ItemUpdating: Lorlevo AutoRef Config List not found", bLog);
                            return;
                        }
                // The config list and its items are used while its site and web are open.
                WriteToLog(properties.ListTitle + "-ItemUpdating: Before search config item", bLog);
                foreach (SPListItem item in oList.Items)
                {
                    string s = "";
                    if (item["IsMain"] != null && (bool)(item["IsMain"]))
                    {
                        continue;
                    }
                    string ss = item["URL"].ToString();
                    int iPos = ss.IndexOf(',');
                    if (iPos > 0) s = ss.Substring(0, iPos).ToLower();
                    else s = ss.ToLower();
                    if (sHREF.ToLower().StartsWith(s))
                    {
                        if (s.Length > iLength)
                        {
                            iLength = s.Length;
                            oItem = item;
                        }
                    }
                }
                WriteToLog(properties.ListTitle + "-ItemUpdating: After search config item", bLog);
                if (oItem == null)
                {
                    WriteToLog(properties.ListTitle + "-ItemUpdating: config item for this record not found", bLog);
                    return;
                }
                WriteToLog(properties.ListTitle + "-ItemUpdating: Config item: Field = " + oItem["Field Name"].ToString(), bLog);
                WriteToLog(properties.ListTitle + "-ItemUpdating: Config item: URL = " + oItem["URL"].ToString(), bLog);
                WriteToLog(properties.ListTitle + "-ItemUpdating: Config item: Format = " + oItem["Format"].ToString(), bLog);

                sField = oItem["Internal Name"].ToString();

                SPWeb web = properties.OpenWeb();
                SPList list = web.Lists[properties.ListId];
                SPField fld;
                try
                {
                    fld = list.Fields.GetFieldByInternalName(sField);
                    sDispName = fld.Title;
                    if (fld == null)
                    {
                        WriteToLog(properties.ListTitle + "-ItemUpdating: List doesnot contain field " + sField, bLog);
                        return;
                    }
                }
                catch
                {
                    WriteToLog(properties.ListTitle + "-ItemUpdating: List doesnot contain field " + sField, bLog);
                    return;
                }
                finally
                {
                    web.Dispose();
                }
                try
                {
                 
                    if (properties.BeforeProperties[sDispName] == null)
                        WriteToLog( "ItemUpdating: Before Properties[" + sDispName + "] is null", bLog);
                    else
                        WriteToLog("ItemUpdating: Before Properties[" + sDispName + "] = " + properties.BeforeProperties[sDispName].ToString(), bLog);

                    if (properties.BeforeProperties[sField] == null)
                        WriteToLog("ItemUpdating: Before Properties[" + sField + "] is null", bLog);
                    else
                        WriteToLog( "ItemUpdating: Before Properties[" + sField + "] = " + properties.BeforeProperties[sField].ToString(), bLog);
                    // As in ItemAddedUpdated, && binds tighter than ||, so either key having a
                    // non-blank old value is enough.
                    if (properties.BeforeProperties[sDispName] != null && properties.BeforeProperties[sDispName].ToString().Trim() != "" ||
                        properties.BeforeProperties[sField] != null && properties.BeforeProperties[sField].ToString().Trim() != "")
                    {
                        string s="";
                        WriteToLog("ItemUpdating: Block before properties is not empty", bLog);
                        // в before properties есть кто-то. присваиваем display name
                        if (properties.BeforeProperties[sDispName] != null && properties.BeforeProperties[sDispName].ToString().Trim() != "")
                        {
                            s = properties.BeforeProperties[sDispName].ToString();
                            properties.AfterProperties[sDispName] = s;
                        }
                        else
                        {
                            s = properties.BeforeProperties[sField].ToString();
                            properties.AfterProperties[sField] =s;
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteToLog(properties.ListTitle + "-ItemUpdating: Error: " + ex.Message, bLog);
                }
                    }
                }
            }
            );
        }

    }
}
