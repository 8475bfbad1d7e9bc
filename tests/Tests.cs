/*
 * Runs the built installer and a served copy of the sample site end to end. Repo finds the build
 * output and runs CopyInstaller.exe under mono with its own working folder and registry folder.
 * InstallerTests check the stsadm calls each run logs, while PageTests share one Host that
 * installs, starts the site and posts to the copy page over HTTP. The tests share the marker file,
 * the stsadm log and a fixed port, so parallel runs are turned off and MarkerGuard restores the
 * marker.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public static class Repo
    {
        /// <summary>
        /// Two folders above the test assembly's base folder; the paths below are joined to it by
        /// plain concatenation, so it must end with a separator.
        /// </summary>
        public static readonly string Top = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../"));
        public static readonly string Bin = Top + "CopyInstaller/bin/";
        /// <summary>
        /// An absolute path outside any temp folder, read by the installed page as well, so any
        /// test that changes it must restore it.
        /// </summary>
        public const string Marker = "/syscpio.tsp";

        // CopyInstaller.exe run in dir, with HKLM in registry; what it printed on stderr
        public static string Installer(string word, string dir, string registry)
        {
            // The word is the only argument; with an empty word the installer gets no argument at
            // all, which the uninstall test relies on.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Bin + "CopyInstaller.exe\" " + word);
            start.UseShellExecute = false;
            start.WorkingDirectory = dir;
            start.RedirectStandardError = true;
            // Lets mono map Windows paths such as the installer's log path onto this file system;
            // MONO_REGISTRY_PATH points mono's registry at a folder tree, so each caller picks its
            // own HKLM.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process process = Process.Start(start))
            {
                // stderr is read to the end before waiting, so a full pipe can't block the child
                // while the test waits for it to exit.
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                return error;
            }
        }

        // HKLM holding SharePoint's root: the stand-in hive
        public static string Registry()
        {
            string registry = Temp();
            // Mono keeps each key as a folder holding values.xml; the Location value points at
            // stubs/12/, where stsadm.exe and its log live.
            string key = registry + "/LocalMachine/software/microsoft/shared tools/web server extensions/12.0";
            Directory.CreateDirectory(key);
            File.WriteAllText(key + "/values.xml", "<values>\n<value name=\"Location\"\ntype=\"string\">" + Top + "stubs/12/</value>\n</values>\n");
            return registry;
        }

        // a new folder with c: (drive C:) in it
        public static string Temp()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The installer's log is expected in this c: folder under the working directory, as
            // the tests read it at dir + "/c:/".
            Directory.CreateDirectory(dir + "/c:");
            return dir;
        }
    }

    // puts back the trial marker as it was, with its time
    public class MarkerGuard : IDisposable
    {
        /// <summary>
        /// Field initializers capture the marker's bytes and time at construction; null text means
        /// there was no marker, and the time is then never used.
        /// </summary>
        private readonly byte[] text = File.Exists(Repo.Marker) ? File.ReadAllBytes(Repo.Marker) : null;
        private readonly DateTime time = File.GetLastWriteTimeUtc(Repo.Marker);

        public void Dispose()
        {
            // Deleting first means a marker that was absent before stays absent.
            File.Delete(Repo.Marker);
            if (text == null)
                return;
            File.WriteAllBytes(Repo.Marker, text);
            // Set after the write, since writing resets the time to now; the page's trial check
            // reads this time.
            File.SetLastWriteTimeUtc(Repo.Marker, time);
        }
    }

    public class InstallerTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own registry folder.
        /// </summary>
        private readonly string registry = Repo.Registry();

        private string[] Stsadm(string word, string dir)
        {
            string log = Repo.Top + "stubs/12/stsadm.log";
            // Removed first so only this run's lines are read; a run that never calls stsadm makes
            // ReadAllLines throw.
            File.Delete(log);
            Repo.Installer(word, dir, registry);
            return File.ReadAllLines(log);
        }

        [Fact]
        public void InstallAddsAndDeploysThePackageAndWritesTheTrialMarkerOnce()
        {
            using (new MarkerGuard())
            {
                File.Delete(Repo.Marker);
                // The installer's log goes into this folder.
                Directory.CreateDirectory(Repo.Bin + "c:");
                Assert.Equal(new[] {
                    "-o addsolution -filename CopyPackage.wsp",
                    "-o deploysolution -immediate -allowgacdeployment -allcontenturls -name CopyPackage.wsp",
                    "-o execadmsvcjobs" }, Stsadm("install", Repo.Bin));
                Assert.True(File.Exists(Repo.Bin + "CopyPackage.wsp"));
                Assert.Equal("AQH12I65Y\n", File.ReadAllText(Repo.Marker));
                // The log must end with the last stsadm call followed by an End line.
                Assert.Matches("ExecuteCommand: .*stsadm.exe; -o execadmsvcjobs\n.*   End\n$", File.ReadAllText(Repo.Bin + "c:/LorlevoCopyInstaller.log"));

                // A second install must leave an existing marker untouched.
                File.WriteAllText(Repo.Marker, "present\n");
                Stsadm("install", Repo.Bin);
                Assert.Equal("present\n", File.ReadAllText(Repo.Marker));
            }
        }

        [Fact]
        public void NoWordUninstalls()
        {
            Assert.Equal(new[] {
                "-o retractsolution -name CopyPackage.wsp -immediate -allcontenturls",
                "-o execadmsvcjobs",
                "-o deletesolution -name CopyPackage.wsp -override" }, Stsadm("", Repo.Temp()));
        }

        [Fact]
        public void WithoutSharePointInTheRegistryItLogsAndStops()
        {
            string dir = Repo.Temp();
            // An empty registry folder has no Location, so the installer fails with an
            // ApplicationException on stderr but still logs why.
            Assert.Contains("ApplicationException", Repo.Installer("install", dir, Repo.Temp()));
            Assert.Contains("Can't read wss location from registry", File.ReadAllText(dir + "/c:/LorlevoCopyInstaller.log"));
        }

        [Fact]
        public void WithoutALogItStops()
        {
            string dir = Repo.Temp();
            // Without its c: folder the log can't be created and the installer stops.
            Directory.Delete(dir + "/c:");
            Assert.Contains("ArgumentException: Log file 'c:\\LorlevoCopyInstaller.log'can't be created", Repo.Installer("install", dir, registry));
        }
    }

    // the page served by the README's start command on its own copy of the sample, behind the installer's trial marker
    public class Host : IDisposable
    {
        /// <summary>
        /// Must match the port passed to run.sh below.
        /// </summary>
        public const string Url = "http://127.0.0.1:18080";
        public readonly string Content;
        private readonly string site = Repo.Temp();
        private readonly MarkerGuard marker = new MarkerGuard();
        private readonly Process serve;

        public Host()
        {
            // The sample's content folder inside this copy; tests read and write documents there
            // directly.
            Content = site + "/App_Data/Home";
            // Removed before installing so the page sees a fresh trial.
            File.Delete(Repo.Marker);
            Directory.CreateDirectory(Repo.Bin + "c:");
            Repo.Installer("install", Repo.Bin, Repo.Registry());
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Repo.Top + "run.sh\" serve 18080");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["SITE"] = site;
            serve = Process.Start(start);
            // Polls until the page answers: a WebException means the server isn't up yet, retried
            // 100 times at 300 ms, about 30 s; after that, or on any other error, the server is
            // killed and the error rethrown.
            for (int i = 0; ; i++)
            {
                try
                {
                    Get(Query("/Shared Documents/Report.txt", "copy"));
                    return;
                }
                catch (WebException) when (i < 100)
                {
                    Thread.Sleep(300);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        public void Dispose()
        {
            // Stops the server before restoring the marker.
            Process.Start("kill", serve.Id.ToString()).WaitForExit();
            marker.Dispose();
        }

        public static string Query(string item, string action, string web = "")
        {
            return web + "/_layouts/CopyDocument.aspx?site=" + Url + web + "&item=" + Uri.EscapeDataString(item) + "&action=" + action;
        }

        public static string Text(WebResponse response)
        {
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        public static string Get(string query)
        {
            return Text(WebRequest.Create(Url + query).GetResponse());
        }

        // the page's form posted back with tbURL and OK
        public static HttpWebResponse Ok(string query, string library)
        {
            // %24 is an escaped '$', giving the control names copy$bWSOK and copy$tbURL.
            StringBuilder form = new StringBuilder("copy%24bWSOK=Ok&copy%24tbURL=" + Uri.EscapeDataString(library));
            // The page is fetched first and its hidden __ fields copied into the post, as an
            // ASP.NET postback needs them; the pattern expects name, id and value in that order.
            foreach (Match field in Regex.Matches(Get(query), "name=\"(__[A-Z]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form.Append("&" + field.Groups[1].Value + "=" + Uri.EscapeDataString(field.Groups[2].Value));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url + query);
            request.Method = "POST";
            // Not following the redirect lets tests check the 302 and its Location.
            request.AllowAutoRedirect = false;
            request.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.ASCII.GetBytes(form.ToString());
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            return (HttpWebResponse)request.GetResponse();
        }
    }

    /// <summary>
    /// One Host serves every test in this class, so documents written by one test stay for the
    /// others.
    /// </summary>
    public class PageTests : IClassFixture<Host>
    {
        private readonly Host host;

        public PageTests(Host host)
        {
            this.host = host;
        }

        [Fact]
        public void CopyPutsTheDocumentInThePickedLibraryAndGoesBack()
        {
            string query = Host.Query("/Shared Documents/Report.txt", "copy");
            string page = Host.Get(query);
            Assert.Contains("Copy document (TRIAL VERSION)", page);
            Assert.Contains("href=\"/Archive\"", page);
            Assert.Contains("&copy; Copyright 2007", page);

            HttpWebResponse response = Host.Ok(query, "/Archive");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            // After the copy the page sends the user back to the document's library.
            Assert.Equal("/Shared Documents", Uri.UnescapeDataString(response.Headers["Location"]));
            // Copying leaves the source in place.
            Assert.True(File.Exists(host.Content + "/Shared Documents/Report.txt"));
            Assert.Equal("A sample document.\n", File.ReadAllText(host.Content + "/Archive/Report.txt"));
        }

        [Fact]
        public void CutMovesTheDocumentIntoALibraryOfASubweb()
        {
            File.WriteAllText(host.Content + "/Shared Documents/Cut.txt", "cut");
            string query = Host.Query("/Shared Documents/Cut.txt", "cut");
            Assert.Contains("Cut document", Host.Get(query));
            Assert.Equal(HttpStatusCode.Found, Host.Ok(query, "/hebrew/Lib").StatusCode);
            Assert.False(File.Exists(host.Content + "/Shared Documents/Cut.txt"));
            Assert.Equal("cut", File.ReadAllText(host.Content + "/hebrew/Lib/Cut.txt"));
        }

        [Fact]
        public void ASiteOrAMissingDocumentIsRefused()
        {
            // /hebrew is a web, not a library, so it is refused.
            Assert.Contains("Please, select document library", Host.Text(Host.Ok(Host.Query("/Shared Documents/Report.txt", "copy"), "/hebrew")));
            Assert.Contains("Could not find file", Host.Text(Host.Ok(Host.Query("/Shared Documents/Gone.txt", "copy"), "/Archive")));
        }

        [Fact]
        public void AHebrewWebGetsHebrewTexts()
        {
            string page = Host.Get(Host.Query("/hebrew/Lib/Cut.txt", "copy", "/hebrew"));
            Assert.Contains("העתקה (TRIAL VERSION)", page);
            Assert.Contains("value=\"אישור\"", page);
        }

        [Fact]
        public void WithoutAMarkerOrAfterThirtyDaysTheTrialHasExpired()
        {
            string query = Host.Query("/Shared Documents/Report.txt", "copy");
            using (new MarkerGuard())
            {
                File.Delete(Repo.Marker);
                string page = Host.Get(query);
                Assert.Contains("Trial period expired", page);
                // An expired trial shows no OK button.
                Assert.DoesNotContain("bWSOK", page);

                // Reinstalling writes a new marker, since it was deleted.
                Repo.Installer("install", Repo.Bin, Repo.Registry());
                Assert.Contains("bWSOK", Host.Get(query));

                // 31 days is past the thirty-day trial.
                File.SetLastWriteTime(Repo.Marker, DateTime.Today.AddDays(-31));
                Assert.Contains("Trial period expired", Host.Get(query));
            }
        }
    }
}
