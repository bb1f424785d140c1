/*
 * Builds a throwaway copy of the web report site under the temp folder, sets its config to freshly
 * picked loopback ports, and starts an HttpListener uptime-stats stub, fastcgi-mono-server4 and
 * nginx. It then polls the page until it answers. xUnit shares one fixture across the three tests,
 * so a StatsAnswer set by one test is still set for the next. The tests read page labels by span
 * id, send an ASP.NET AJAX partial postback, and switch the stats answer between failing and
 * answering.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SSM.Tests
{
    /// <summary>
    /// Serves a copy of the web root as the README does, with fastcgi-mono-server4 behind nginx on
    /// free ports of 127.0.0.1, and an uptime-stats page that fails until a test lets it answer.
    /// A second copy, whose Web.config removes the uptime-stats URL, is served under /nourl.
    /// </summary>
    public sealed class WebReportFixture : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps separate runs from sharing or deleting each other's folders.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "ssm-web-" + Guid.NewGuid().ToString("N"));
        private readonly HttpListener _stats = new HttpListener();
        private readonly Process _fastCgi;
        internal readonly string Url;
        /// <summary>
        /// Marked volatile because test threads write this value and the ServeStats thread reads
        /// it. Null means the stub answers 500 with "down".
        /// </summary>
        internal volatile string StatsAnswer;

        public WebReportFixture()
        {
            string part = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(part, "SSM.sln"))) part = Path.GetDirectoryName(part.TrimEnd('/'));
            part = Path.Combine(part, "SSM.WebReports");
            int web = FreePort(), fastCgi = FreePort(), stats = FreePort();

            string site = Path.Combine(_folder, "src");
            CopyFolder(Path.Combine(part, "src"), site);
            string config = Path.Combine(site, "Web.config");
            // Only an empty-valued UptimeStats.Url entry is rewritten. If the file's text differs,
            // Replace leaves it unchanged and the page never calls the stub.
            File.WriteAllText(config, File.ReadAllText(config).Replace("UptimeStats.Url\" value=\"\"", "UptimeStats.Url\" value=\"http://127.0.0.1:" + stats + "/stats\""));
            CopyFolder(Path.Combine(part, "src"), Path.Combine(_folder, "nourl"));
            config = Path.Combine(_folder, "nourl", "Web.config");
            // The nourl copy gets a remove element in place of the add, so that application sees
            // no URL key at all rather than an empty one.
            File.WriteAllText(config, File.ReadAllText(config).Replace("<add key=\"SSM.WebReports.UptimeStats.Url\" value=\"\" />", "<remove key=\"SSM.WebReports.UptimeStats.Url\" />"));
            // The ports 8080 and 9000 in the repository's nginx.conf are swapped for the chosen
            // ports. The result is written into _folder, which the -p option makes nginx's prefix.
            File.WriteAllText(Path.Combine(_folder, "nginx.conf"), File.ReadAllText(Path.Combine(part, "nginx.conf")).Replace("127.0.0.1:8080", "127.0.0.1:" + web).Replace("127.0.0.1:9000", "127.0.0.1:" + fastCgi));

            _stats.Prefixes.Add("http://127.0.0.1:" + stats + "/");
            _stats.Start();
            new Thread(ServeStats) { IsBackground = true }.Start();

            // The application paths src and nourl are relative to the working directory _folder.
            // MONO_IOMAP=all lets Mono resolve file paths without regard to case.
            ProcessStartInfo start = new ProcessStartInfo("fastcgi-mono-server4", "--applications=/:src,/nourl:nourl --socket=tcp:127.0.0.1:" + fastCgi) { WorkingDirectory = _folder, UseShellExecute = false };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _fastCgi = Process.Start(start);
            // Run blocks until the nginx command exits.
            Run("nginx", "-p " + _folder + "/ -c nginx.conf");

            Url = "http://127.0.0.1:" + web + "/Default.aspx";
            // Polls about once a second for up to 60 retries. If the site never answers, the
            // constructor still returns and the tests then see a null page.
            for (int tries = 0; Get() == null && tries < 60; tries++) Thread.Sleep(1000);
        }

        internal string Get()
        {
            try
            {
                // WebClient turns error status codes into WebException, so any failed response
                // also comes back as null.
                return new WebClient().DownloadString(Url);
            }
            catch (WebException)
            {
                return null;
            }
        }

        private void ServeStats()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _stats.GetContext();
                    string answer = StatsAnswer;
                    context.Response.StatusCode = answer == null ? 500 : 200;
                    // Disposing the writer closes the response stream, which completes the reply.
                    using (StreamWriter writer = new StreamWriter(context.Response.OutputStream)) writer.Write(answer ?? "down");
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The port is released here so that the server processes can bind it later.
            listener.Stop();
            return port;
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from)) CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        private void Run(string program, string arguments)
        {
            Process.Start(new ProcessStartInfo(program, arguments) { WorkingDirectory = _folder, UseShellExecute = false }).WaitForExit();
        }

        public void Dispose()
        {
            // Stops nginx through its own signal command, then ends the FastCGI server and the
            // stats stub, and finally deletes the copied site.
            Run("nginx", "-p " + _folder + "/ -c nginx.conf -s stop");
            _fastCgi.Kill();
            _fastCgi.WaitForExit();
            _stats.Stop();
            Directory.Delete(_folder, true);
        }
    }

    public class WebReportTests : IClassFixture<WebReportFixture>
    {
        private readonly WebReportFixture _web;

        public WebReportTests(WebReportFixture web)
        {
            _web = web;
        }

        private static string Label(string page, string id)
        {
            // On no match, Groups[1].Value is an empty string, so a missing label shows up as a
            // failed assertion rather than an exception.
            return Regex.Match(page, "<span id=\"" + id + "\">([^<]*)</span>").Groups[1].Value;
        }

        [Fact]
        public void ThePageShowsThisMachinesFactsLoadResourcesAndUptime()
        {
            string page = _web.Get();

            Assert.NotNull(page);
            // Carriage returns are removed so that the title check holds whatever line endings the
            // server emits.
            Assert.Contains("<title>\n\tServer report\n</title>", page.Replace("\r", string.Empty));
            Assert.Equal(Environment.MachineName, Label(page, "LblInfoServerName"));
            Assert.Matches(@"^\(\d+x\) \S", Label(page, "LblInfoProcessor"));
            Assert.Matches(@"^[\d.]+ [KMGT]B RAM$", Label(page, "LblInfoMemory"));
            Assert.Matches(@"^[\d.]+ [KMGT]B$", Label(page, "LblInfoDisk"));
            Assert.NotEqual(string.Empty, Label(page, "LblInfoPlatform").Trim());
            Assert.Matches(@"^[\d.]+ [KMGT]B$", Label(page, "LblFreeMemoryValue"));
            Assert.Matches(@"^\d+$", Label(page, "LblTcpConnectionsValue"));
            Assert.True(int.Parse(Label(page, "LblRunningProcessesValue")) > 0);
            Assert.Matches(@"Last restart: (\d+ (days|hours|minutes) +)+ago|Last restart: a few seconds ago", page);
            foreach (KeyValuePair<string, string> gauge in new Dictionary<string, string> { { "gaugeCpu", "CPU" }, { "gaugeMemory", "Memory" }, { "gaugeDisk", "Disk" }, { "gaugeNetwork", "Network" } })
            {
                Assert.Contains(gauge.Key + ".label.setText('" + gauge.Value + "');", page);
                // Gauge values may be negative according to this pattern.
                Assert.Matches(@"SetGaugeValue\(" + gauge.Key + @", -?\d+\);", page);
            }
        }

        [Fact]
        public void TheTimersPartialPostbackRefreshesTheValues()
        {
            string page = _web.Get();
            // Reads a hidden input's value from the first GET. The postback must send back
            // __VIEWSTATE and __EVENTVALIDATION for ASP.NET to accept it.
            Func<string, string> hidden = name => Regex.Match(page, "id=\"" + name + "\" value=\"([^\"]*)\"").Groups[1].Value;
            WebClient client = new WebClient();
            // This header makes ASP.NET reply in the pipe-delimited partial-update format instead
            // of a full page.
            client.Headers["X-MicrosoftAjax"] = "Delta=true";
            client.Headers["Content-Type"] = "application/x-www-form-urlencoded";
            // The ScriptManager field names the update panel and the timer control that raises the
            // asynchronous postback.
            string form = "ScriptManagerReport=" + Uri.EscapeDataString("UpdatePanelLoad|TimerRefreshLoad") + "&__EVENTTARGET=TimerRefreshLoad&__EVENTARGUMENT=&__ASYNCPOST=true"
                + "&__VIEWSTATE=" + Uri.EscapeDataString(hidden("__VIEWSTATE")) + "&__EVENTVALIDATION=" + Uri.EscapeDataString(hidden("__EVENTVALIDATION"));

            string delta = client.UploadString(_web.Url, form);

            Assert.Contains("|updatePanel|UpdatePanelLoad|", delta);
            Assert.Equal(Environment.MachineName, Label(delta, "LblInfoServerName"));
            Assert.Matches(@"^\d+$", Label(delta, "LblRunningProcessesValue"));
            Assert.Matches(@"\|scriptStartupBlock\|ScriptContentNoTags\|SetGaugeValue\(gaugeCpu, \d+\);", delta);
            // The restart text lies outside the refreshed panel, so the partial update doesn't
            // include it.
            Assert.DoesNotContain("Last restart", delta);
        }

        [Fact]
        public void UptimeStatsShowTheirErrorInPanErrorOrTheirTextInPlaceOfPanServiceUptimeWhichAMissingUrlLeaves()
        {
            // With no answer, the stub returns 500. The page should show that status in PanError
            // while keeping the placeholder panel.
            _web.StatsAnswer = null;
            string failed = _web.Get();

            Assert.Matches(@"<div id=""PanError""[^>]*>[\s\S]*<span>[^<]*\(500\)[^<]*</span>", failed);
            Assert.Contains("id=\"PanServiceUptime\"", failed);
            Assert.Equal(Environment.MachineName, Label(failed, "LblInfoServerName"));

            // The stub's answer appears in the page verbatim, with its markup, and the placeholder
            // and error panels are both gone.
            _web.StatsAnswer = "<b>Up 99.9% this month</b>";
            string answered = _web.Get();

            Assert.Contains("<b>Up 99.9% this month</b>", answered);
            Assert.DoesNotContain("id=\"PanServiceUptime\"", answered);
            Assert.DoesNotContain("id=\"PanError\"", answered);

            // Under /nourl no URL is configured, so the placeholder stays and no error is shown,
            // whatever StatsAnswer holds.
            string unset = new WebClient().DownloadString(_web.Url.Replace("/Default.aspx", "/nourl/Default.aspx"));

            Assert.Contains("id=\"PanServiceUptime\"", unset);
            Assert.DoesNotContain("id=\"PanError\"", unset);
        }
    }
}
