using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace AutoRef.Tests
{
    // LorlevoNumerator fired by the event host on a farm that the real installer set up; the config
    // lists are made by the settings page, and records are written as AutoNumEdit.bSave_Click does.
    public class NumeratorTests : IClassFixture<Farm>
    {
        Farm farm;
        string year = DateTime.Now.ToString("yy");

        public NumeratorTests(Farm farm)
        {
            this.farm = farm;
            // Each test class sets SP_FARM to its own farm folder, and the settings-page test
            // moves it to a fresh farm, so it is set here again before every test.
            Environment.SetEnvironmentVariable("SP_FARM", farm.Folder);
            // The lists are created on the first request to the settings page, so this runs before
            // any test adds config records.
            farm.Request("/_layouts/ws_autorefconfig.aspx", null);
        }

        SPListItem Config(string url, string format, int counter, int minLength, string reset = "Never", int useMainCounter = 0)
        {
            SPListItem item = farm.ConfigList.Items.Add();
            item["Field Name"] = "Ref No";
            item["IsMain"] = 0;
            // The URL is stored twice, joined by ", ", the same shape the edit page saves.
            item["URL"] = farm.Url + url + ", " + farm.Url + url;
            item["Format"] = format;
            item["UseMainCounter"] = useMainCounter;
            item["Counter"] = System.Convert.ToDouble(counter);
            item["MinLength"] = minLength.ToString();
            item["Internal Name"] = "Ref_x0020_No";
            item["Counter Reset"] = reset;
            item["YearDigits"] = 2;
            item.Update();
            return item;
        }

        [Fact]
        public void ListItemGetsItsNumberAndTheCounterMovesOn()
        {
            farm.Host("createlist", "Orders", "generic", "Ref No");
            SPListItem config = Config("/Lists/Orders", "O{{YEAR}}.{{MONTH}}.{{DAY}}-{{COUNTER}}", 7, 3);

            Dictionary<string, string> item = farm.Host("additem", "Orders", "First");

            // Counter 7 padded to MinLength 3 gives "007", and the stored counter then holds the
            // next number, 8.
            Assert.Equal("O" + year + "." + DateTime.Now.ToString("MM.dd") + "-007", item["Ref No"]);
            Assert.Equal("8", farm.ConfigList.GetItemById(config.ID)["Counter"].ToString());
        }

        [Fact]
        public void LongestConfigUrlWinsAndAnItemUnderNoneStaysEmpty()
        {
            farm.Host("createlist", "Sales", "generic", "Ref No");
            farm.Host("createlist", "Other", "library", "Ref No");
            // "/Lists/Sal" is a prefix of "/Lists/Sales", so both configs match and only the
            // longer one may number the item.
            Config("/Lists/Sal", "SHORT-{{COUNTER}}", 1, 0);
            Config("/Lists/Sales", "LONG-{{COUNTER}}", 1, 0);

            Assert.Equal("LONG-1", farm.Host("additem", "Sales", "a")["Ref No"]);
            Assert.Equal("", farm.Host("upload", "Other", "a.doc")["Ref No"]);
        }

        [Fact]
        public void DocumentAddedAgainAtTheSamePathKeepsItsNumber()
        {
            farm.Host("createlist", "Contracts", "library", "Ref No");
            Config("/Contracts", "C-{{COUNTER}}", 1, 2);

            Assert.Equal("C-01", farm.Host("upload", "Contracts", "a.doc")["Ref No"]);
            Assert.Equal("C-02", farm.Host("upload", "Contracts", "b.doc")["Ref No"]);
            // Uploading a.doc again reuses C-01 and consumes no counter value.
            Assert.Equal("C-01", farm.Host("upload", "Contracts", "a.doc")["Ref No"]);
        }

        [Fact]
        public void EditingKeepsTheNumberAndNumbersAnItemThatHadNone()
        {
            farm.Host("createlist", "Tickets", "generic", "Ref No");
            Dictionary<string, string> early = farm.Host("additem", "Tickets", "Early");
            // The config is added after "Early" was created, so that item stays unnumbered until
            // it is edited.
            Config("/Lists/Tickets", "T-{{COUNTER}}", 4, 0);
            Dictionary<string, string> item = farm.Host("additem", "Tickets", "First");

            // The posted "Ref No" value is overwritten with the number the item already had.
            Dictionary<string, string> edited = farm.Host("edit", "Tickets", item["ID"], "Ref No=changed", "Title=Renamed");

            Assert.Equal("Renamed", edited["Title"]);
            Assert.Equal("T-4", edited["Ref No"]);
            Assert.Equal("", early["Ref No"]);
            // Reads T-5 because T-4 went to "First".
            Assert.Equal("T-5", farm.Host("edit", "Tickets", early["ID"], "Title=Later")["Ref No"]);
        }

        [Fact]
        public void DocumentKeepsItsNumberWhenItsBackupCannotBeStored()
        {
            farm.Host("createlist", "Reports", "library", "Ref No");
            Config("/Reports", "R-{{COUNTER}}", 1, 0);
            string file = Directory.GetFiles(Path.Combine(farm.Folder, "content"))[0];
            XElement site = XElement.Load(file);
            // With the data list removed and the log path turned into a directory, neither write
            // can succeed, yet the number must still be set.
            site.Elements("list").First(l => (string)l.Attribute("title") == "Lorlevo AutoRef Data").Remove();
            site.Save(file);
            // A log that can't be written, as when c:\LorlevoLogs is missing.
            string log = Path.Combine(farm.Folder, "c:\\LorlevoLogs\\websioautonum.log");
            File.Delete(log);
            Directory.CreateDirectory(log);
            try
            {
                Assert.Equal("R-1", farm.Host("upload", "Reports", "a.doc")["Ref No"]);
            }
            finally
            {
                // Lets later tests write the log file again.
                Directory.Delete(log);
            }
        }

        [Fact]
        public void EachDayResetsOnTheSameDayNumberOfAnotherMonth()
        {
            farm.Host("createlist", "Daily", "generic", "Ref No");
            SPListItem config = Config("/Lists/Daily", "D-{{COUNTER}}", 9, 0, "Each day");
            // Same day number one month back, so the reset has to compare the whole date. The
            // counter restarts at 1, not at the configured 9, and resets only once.
            config["Last Reset Date"] = DateTime.Now.AddMonths(-1);
            config.Update();

            Assert.Equal("D-1", farm.Host("additem", "Daily", "a")["Ref No"]);
            Assert.Equal("D-2", farm.Host("additem", "Daily", "b")["Ref No"]);
        }

        [Fact]
        public void GlobalCounterTakesTheNumberFromTheMainRecord()
        {
            farm.Host("createlist", "Shared", "generic", "Ref No");
            Config("/Lists/Shared", "G-{{COUNTER}}", 1, 0, useMainCounter: 1);
            SPListItem main = farm.MainRecord;
            main["Counter"] = 41;
            main["MinLength"] = 4;
            main.Update();

            // The main counter holds the last number used: 41 becomes 42, padded to the main
            // MinLength 4 as "0042", and 42 is stored.
            Assert.Equal("G-0042", farm.Host("additem", "Shared", "a")["Ref No"]);
            Assert.Equal("42", farm.ConfigList.GetItemById(main.ID)["Counter"].ToString());
        }

        [Fact]
        public void ExpiredTrialWritesTheNoticeAndKeepsTheCounter()
        {
            farm.Host("createlist", "Late", "generic", "Ref No");
            SPListItem config = Config("/Lists/Late", "L-{{COUNTER}}", 3, 0);
            // A marker older than 30 days ends the trial.
            File.SetLastWriteTime(farm.Marker, DateTime.Now.AddDays(-31));
            try
            {
                Assert.Equal("Trial expired", farm.Host("additem", "Late", "a")["Ref No"]);
                Assert.Equal("3", farm.ConfigList.GetItemById(config.ID)["Counter"].ToString());
            }
            finally
            {
                // Other tests in this class share the marker, so it is made current again.
                File.SetLastWriteTime(farm.Marker, DateTime.Now);
            }
        }
    }
}
