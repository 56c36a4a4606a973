using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using Xunit;

namespace AutoRef.Tests
{
    // The layouts pages served by the web server that start.sh runs, posted as a browser posts them:
    // the form's own fields sent back and the hidden fields that ws_autoref.js fills set as it would.
    public class SettingsPagesTests : IClassFixture<Farm>
    {
        /// <summary>
        /// Naming-container prefix that ASP.NET puts on every field name of the edit control.
        /// </summary>
        const string Edit = "ctl00$PlaceHolderMain$AutoNumEdit1$";
        Farm farm;
        string source;

        public SettingsPagesTests(Farm farm)
        {
            this.farm = farm;
            Environment.SetEnvironmentVariable("SP_FARM", farm.Folder);
            source = Uri.EscapeDataString(farm.Url + "/_layouts/ws_autorefconfig.aspx");
        }

        Result Post(string page, Dictionary<string, string> values)
        {
            // The page is fetched first so its own hidden and view-state fields are posted back
            // with the changes.
            Dictionary<string, string> form = Farm.Form(farm.Request(page, null).Output);
            foreach (KeyValuePair<string, string> value in values)
                form[value.Key] = value.Value;
            return farm.Request(page, form);
        }

        Result SaveNew(string url, string minLength)
        {
            // Makes sure the config list exists before the edit page saves to it.
            farm.Request("/_layouts/ws_autorefconfig.aspx", null);
            return Post("/_layouts/ws_autorefedit.aspx?ACTION=NEW&SOURCE=" + source, new Dictionary<string, string> {
                { Edit + "fldURL", url }, { Edit + "tbFormat", "N-{{YEAR}}-{{COUNTER}}" }, { Edit + "fldField", "Ref No" },
                { Edit + "tbInternalName", "Ref_x0020_No" }, { Edit + "fldCounter", "5" }, { Edit + "fldCounterLength", minLength },
                { Edit + "cbCounterReset", "Each month" }, { Edit + "cbYearDigits", "2" }, { Edit + "bSave", "Save" } });
        }

        SPListItem Stored(string url)
        {
            foreach (SPListItem item in farm.ConfigList.Items)
                if (item["URL"] != null && item["URL"].ToString() == url + ", " + url)
                    return item;
            return null;
        }

        [Fact]
        public void SettingsPageCreatesTheListsAndShowsNumeratorsAndTheTrial()
        {
            using (Farm fresh = new Farm())
            {
                // Before the settings page is first requested, the config list does not exist and
                // the lookup throws.
                Assert.Throws<ArgumentException>(() => new SPSite(fresh.Url).RootWeb.Lists["Lorlevo AutoRef Config"]);

                string page = fresh.Request("/_layouts/ws_autorefconfig.aspx", null).Output;

                SPListCollection lists = new SPSite(fresh.Url).RootWeb.Lists;
                // The first config record is the SYSTEM main record that holds the global counter.
                Assert.Equal("SYSTEM", lists["Lorlevo AutoRef Config"].Items[0]["Field Name"]);
                Assert.Equal(0, lists["Lorlevo AutoRef Data"].ItemCount);
                Assert.Contains("ws_autorefedit.aspx?ACTION=NEW&amp;SOURCE=", page);
                Assert.Contains("Trial Version. To purchase", page);

                SPListItem item = lists["Lorlevo AutoRef Config"].Items.Add();
                item["IsMain"] = 0;
                item["URL"] = "http://x/Lists/A, http://x/Lists/A";
                item["Format"] = "A-{{COUNTER}}";
                item.Update();
                page = fresh.Request("/_layouts/ws_autorefconfig.aspx", null).Output;
                Assert.Contains("<td>http://x/Lists/A</td>", page);
                // Each token in the format is shown highlighted, with the literal text before it.
                Assert.Contains("A-&nbsp;<span style=\"background-color: #ffff66\">COUNTER</span>&nbsp;", page);
                Assert.Contains("ws_autorefedit.aspx?ACTION=EDIT&amp;ID=" + item.ID + "&amp;SOURCE=", page);

                File.SetLastWriteTime(fresh.Marker, DateTime.Now.AddDays(-31));
                page = fresh.Request("/_layouts/ws_autorefconfig.aspx", null).Output;
                Assert.Contains("Trial Version expired.", page);
                // Once the trial has expired, the numerators are no longer listed.
                Assert.DoesNotContain("http://x/Lists/A", page);
            }
            // Sets SP_FARM to the shared farm again so later tests in this class use it.
            Environment.SetEnvironmentVariable("SP_FARM", farm.Folder);
        }

        [Fact]
        public void NewNumeratorIsStoredAndAnInvalidLengthIsRefused()
        {
            // The %20 is stored decoded as "New One", and the URL is stored twice like every other
            // record.
            Result saved = SaveNew("http://127.0.0.1/Lists/New%20One", "3");

            Assert.Equal(302, saved.Status);
            Assert.Equal(farm.Url + "/_layouts/ws_autorefconfig.aspx", saved.Location);
            SPListItem item = Stored("http://127.0.0.1/Lists/New One");
            // The page stores these as booleans and numbers, while the numerator tests write ints
            // and strings.
            Assert.Equal(false, item["IsMain"]);
            Assert.Equal(false, item["UseMainCounter"]);
            Assert.Equal("N-{{YEAR}}-{{COUNTER}}", item["Format"]);
            Assert.Equal("Ref No", item["Field Name"]);
            Assert.Equal("Ref_x0020_No", item["Internal Name"]);
            Assert.Equal(5, item["Counter"]);
            Assert.Equal(3, item["MinLength"]);
            Assert.Equal("Each month", item["Counter Reset"]);
            Assert.Equal(2, item["YearDigits"]);

            Result refused = SaveNew("http://127.0.0.1/Lists/Bad", "three");
            // A non-numeric length re-renders the form with a message and stores nothing.
            Assert.Equal(200, refused.Status);
            Assert.Contains("Value for field 'Counter Minimal Length' is invalid", refused.Output);
            Assert.Null(Stored("http://127.0.0.1/Lists/Bad"));
        }

        [Fact]
        public void EditShowsTheRecordSavesChangesAndDeletes()
        {
            SaveNew("http://127.0.0.1/Lists/Edited", "3");
            int id = Stored("http://127.0.0.1/Lists/Edited").ID;
            string page = "/_layouts/ws_autorefedit.aspx?ACTION=EDIT&ID=" + id + "&SOURCE=" + source;

            string html = farm.Request(page, null).Output;
            Assert.Contains("value=\"http://127.0.0.1/Lists/Edited\"", html);
            // "N-{{YEAR}}-{{COUNTER}}" is split into cells: 0 "N-", 1 YEAR, 2 "-", 3 COUNTER, and
            // 4 left empty.
            Assert.Matches("tdNum0\"[^>]* itemType=\"text\"[^>]*><INPUT type='text' [^>]*value='N-'/>", html);
            Assert.Matches("tdNum1\"[^>]* itemType=\"YEAR\"[^>]*><span style='background-color: #ffff66'>YEAR</span>", html);
            Assert.Matches("tdNum4\"[^>]* itemType=\"empty\"", html);

            Result saved = Post(page, new Dictionary<string, string> { { Edit + "tbFormat", "E'-{{COUNTER}}" }, { Edit + "fldCounter", "12" }, { Edit + "bSave", "Save" } });
            Assert.Equal(302, saved.Status);
            SPListItem item = farm.ConfigList.GetItemById(id);
            Assert.Equal("E'-{{COUNTER}}", item["Format"]);
            Assert.Equal(12, item["Counter"]);
            // The apostrophe must be encoded because the input's value attribute is single-quoted.
            Assert.Contains("value='E&#39;-'/>", farm.Request(page, null).Output);

            Result deleted = Post(page, new Dictionary<string, string> { { Edit + "bDelete", "Delete" } });
            Assert.Equal(302, deleted.Status);
            // Looking up a deleted record throws, the same way a missing list does.
            Assert.Throws<ArgumentException>(() => farm.ConfigList.GetItemById(id));
        }

        [Fact]
        public void PickerListsTheTextFieldsOfTheList()
        {
            farm.Host("createlist", "Picked", "library", "Doc Ref");

            string html = farm.Request("/_layouts/ws_autoreffldpicker.aspx?lsturl=" + farm.Url + "/Picked&dt=1", null).Output;
            Assert.Contains("value=\"Doc_x0020_Ref\" /><label for=\"ctl00_PlaceHolderMain_SPListFieldsPicker1_rbList_0\">Doc Ref</label>", html);
            // Only text fields are offered. The built-in file-name field of a library is left out
            // even though it holds text.
            Assert.DoesNotContain("value=\"FileLeafRef\"", html);

            html = farm.Request("/_layouts/ws_autoreffldpicker.aspx?lsturl=" + farm.Url + "/Missing", null).Output;
            Assert.Contains("Failed to retreive fields list from " + farm.Url + "/Missing", html);
        }

        [Fact]
        public void GlobalCounterPageShowsAndSavesTheMainCounter()
        {
            farm.Request("/_layouts/ws_autorefconfig.aspx", null);
            string page = "/_layouts/ws_autorefglobalcounter.aspx?ACTION=EDIT&SOURCE=" + source;
            SPListItem main = farm.MainRecord;
            main["Counter"] = 77;
            main.Update();

            Assert.Contains("value=\"77\" name=\"ctl00$PlaceHolderMain$GlobalCounterEdit1$fldCounter\"", farm.Request(page, null).Output);
            // ACTION is matched regardless of case.
            Assert.Contains("value=\"77\" name=\"ctl00$PlaceHolderMain$GlobalCounterEdit1$fldCounter\"", farm.Request(page.Replace("EDIT", "edit"), null).Output);

            Result saved = Post(page, new Dictionary<string, string> { { "ctl00$PlaceHolderMain$GlobalCounterEdit1$fldCounter", "100" }, { "ctl00$PlaceHolderMain$GlobalCounterEdit1$bSave", "Save" } });
            Assert.Equal(302, saved.Status);
            Assert.Equal(100, farm.ConfigList.GetItemById(main.ID)["Counter"]);
        }
    }
}
