using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SharePoint;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoRef.Tests
{
    // A farm laid out by stubs/start.sh in a new folder: installed by the real installer and served
    // on its own port. SP_FARM points this process's object model at it.
    public class Farm : IDisposable
    {
        public static readonly string Top = FindTop(AppDomain.CurrentDomain.BaseDirectory);
        static int farms;

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "autoref-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public readonly string StartOutput;

        public Farm()
        {
            int port = 8610 + 2 * Interlocked.Increment(ref farms);
            Url = "http://127.0.0.1:" + port;
            StartOutput = Run("bash", Folder, Top + "/stubs/start.sh", Folder, port.ToString()).Output;
            Environment.SetEnvironmentVariable("SP_FARM", Folder);
            for (int i = 0; i < 300 && Request(Url + "/_layouts/ws_autoref.js", null).Status != 200; i++)
                Thread.Sleep(200);
        }

        static string FindTop(string folder)
        {
            return System.IO.File.Exists(Path.Combine(folder, "AutoRef.slnx")) ? folder : FindTop(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public SPList ConfigList
        {
            get { return new SPSite(Url).RootWeb.Lists["Lorlevo AutoRef Config"]; }
        }

        public SPListItem MainRecord
        {
            get { return ConfigList.GetItems(new SPQuery { Query = "<Where><Eq><FieldRef Name=\"IsMain\" /><Value Type=\"Boolean\">1</Value></Eq></Where>" })[0]; }
        }

        public string Marker
        {
            get { return Path.Combine(Folder, "\\syswan.tsp"); }
        }

        public string Read(string name)
        {
            return System.IO.File.ReadAllText(Path.Combine(Folder, name));
        }

        public static Result Run(string file, string folder, params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Directory.CreateDirectory(folder).FullName;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(folder, "registry");
            Process process = Process.Start(start);
            string error = "";
            process.ErrorDataReceived += (s, e) => error += e.Data + "\n";
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return new Result { Exit = process.ExitCode, Output = output + error };
        }

        public Result Installer(string action)
        {
            return Run("mono", Folder, "AutoNumInstaller.exe", action);
        }

        // Runs the event host in the farm folder; the item's printed values by field title.
        public Dictionary<string, string> Host(params string[] args)
        {
            Result result = Run("mono", Folder, new[] { "12/bin/EventHost.exe", Url }.Concat(args).ToArray());
            Assert.True(result.Exit == 0, result.Output);
            return result.Output.Split('\n').Where(l => l.Contains(": "))
                .ToDictionary(l => l.Substring(0, l.IndexOf(": ")), l => l.Substring(l.IndexOf(": ") + 2));
        }

        // A GET, or a POST of the form's fields, without following redirects.
        public Result Request(string url, Dictionary<string, string> form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.StartsWith("http") ? url : Url + url);
            request.AllowAutoRedirect = false;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(string.Join("&", form.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.GetRequestStream().Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException ex) { response = (HttpWebResponse)ex.Response; }
            if (response == null)
                return new Result { Status = 0 };
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return new Result { Status = (int)response.StatusCode, Output = reader.ReadToEnd(), Location = response.Headers["Location"] };
        }

        // The fields that a browser posts back from a page: inputs and selected options.
        public static Dictionary<string, string> Form(string html)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input [^>]*>"))
            {
                Match name = Regex.Match(input.Value, "name=\"([^\"]*)\"");
                Match value = Regex.Match(input.Value, "value=\"([^\"]*)\"");
                if (name.Success && !Regex.IsMatch(input.Value, "type=\"(submit|checkbox|radio)\""))
                    form[name.Groups[1].Value] = WebUtility.HtmlDecode(value.Groups[1].Value);
            }
            foreach (Match select in Regex.Matches(html, "<select name=\"([^\"]*)\".*?</select>", RegexOptions.Singleline))
            {
                Match selected = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                form[select.Groups[1].Value] = selected.Success ? selected.Groups[1].Value : Regex.Match(select.Value, "<option value=\"([^\"]*)\"").Groups[1].Value;
            }
            return form;
        }

        public void Dispose()
        {
            Run("bash", Folder, Top + "/stubs/stop.sh", Folder);
        }
    }

    public class Result
    {
        public int Exit;
        public int Status;
        public string Output;
        public string Location;
    }
}
