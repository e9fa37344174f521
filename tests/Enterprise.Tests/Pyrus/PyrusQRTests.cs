/*
 * Tests the plug-in that finds the task service's task for this front, saves the task's id and
 * account name to QRData.json and builds the QR link from a template. The shared host runs the
 * first start and lookup. Later tests build QRService on a new PyrusApiManager and change the
 * service's state or the saved file. Each restores what it changed in a finally block, so tests in
 * any order see the seeded task and file.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using FrontHost;
using Resto.Front.Api.callaTix.Communication;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Communication;
using Xunit;

namespace Enterprise.Tests.Pyrus
{
    /// <summary>
    /// The host starts the plug-in once: the start's own lookup runs there; a later start and a later
    /// lookup are driven through the classes the start joins (QRService on PyrusApiManager).
    /// </summary>
    public class PyrusQRTests
    {
        /// <summary>
        /// The seeded task id and the account name "Cafe 1 &amp; Co" put into the template, with
        /// the name URL-encoded: spaces as %20 and the ampersand as %26.
        /// </summary>
        private const string SeededLink = "https://helpy.pyrus.com/access/ACCESS_TOKEN_PLACEHOLDER/123456789/extraFields?user_name=Cafe%201%20%26%20Co";

        private static Services.Pyrus Pyrus => Host.Services.Get<Services.Pyrus>();

        /// <summary>
        /// The file the plug-in writes after a successful lookup and reads whenever it builds the
        /// link.
        /// </summary>
        private static string QRDataFile => Path.Combine(Host.DataFolder, "Resto.Front.Api.PyrusTaskServiceWindowPlugin", "QRData.json");

        /// <summary>Waits for the start's lookup to end and returns the link it built.</summary>
        private static string StartedLink()
        {
            TestHost.Start();
            string line = null;
            TestHost.WaitUntil(() =>
            {
                // The host's log lines are shared with the threads writing them, so they are read
                // under the list's lock.
                lock (Host.Log.Lines)
                    return (line = Host.Log.Lines.FirstOrDefault(l => l.Contains("[QRService:GenerateNewQR] New Qr: "))) != null;
            });
            // The link is everything after the marker, here the whole of SeededLink.
            return line.Substring(line.IndexOf("New Qr: ") + "New Qr: ".Length);
        }

        [Fact]
        public void StartFindsTheTaskSavesItAndBuildsTheLinkFromTheTemplate()
        {
            Assert.Equal(SeededLink, StartedLink());
            // The saved file holds the account name unencoded; encoding happens only when the link
            // is built.
            Assert.Equal("{\"accountName\":\"Cafe 1 & Co\",\"taskId\":123456789}", File.ReadAllText(QRDataFile));
        }

        [Fact]
        public void LaterStartWithoutPyrusShowsTheSavedLink()
        {
            StartedLink();
            var prefix = Pyrus.Prefix;
            // With the service stopped, the lookup gets no answer, so the link must come from the
            // saved file alone.
            Pyrus.Stop();
            try
            {
                var service = new QRService(new PyrusApiManager());
                // A failed lookup returns null instead of throwing.
                Assert.Null(service.GenerateNewQR());
                Assert.Equal(SeededLink, service.GetQR());
            }
            finally
            {
                // Restarted at the same prefix with the host's settings, so later tests reach the
                // service at the same address.
                Pyrus.Start(prefix, System.Configuration.ConfigurationManager.AppSettings, null);
            }
        }

        [Fact]
        public void LookupThatFindsNoTaskKeepsTheOldLinkAndFile()
        {
            StartedLink();
            var service = new QRService(new PyrusApiManager());
            var saved = File.ReadAllText(QRDataFile);
            // A copy of the seeded tasks, put back in the finally block because the host and its
            // service are shared by all tests.
            var tasks = Pyrus.Tasks.ToList();
            lock (Pyrus.Tasks) Pyrus.Tasks.Clear();
            try
            {
                Assert.Null(service.GenerateNewQR());
                Assert.Equal(SeededLink, service.GetQR());
                // A lookup that finds nothing must leave the file as it was, not overwrite it with
                // empty data.
                Assert.Equal(saved, File.ReadAllText(QRDataFile));
            }
            finally
            {
                lock (Pyrus.Tasks) Pyrus.Tasks.AddRange(tasks);
            }
        }

        [Fact]
        public void LinkOfSavedDataWithoutAccountNameHasAnEmptyUserName()
        {
            StartedLink();
            var saved = File.ReadAllText(QRDataFile);
            File.WriteAllText(QRDataFile, "{\"taskId\":42}");
            try
            {
                // GetQR needs no API manager, only the saved file, and a missing accountName gives
                // an empty user_name instead of an error.
                Assert.Equal("https://helpy.pyrus.com/access/ACCESS_TOKEN_PLACEHOLDER/42/extraFields?user_name=", new QRService(null).GetQR());
            }
            finally
            {
                File.WriteAllText(QRDataFile, saved);
            }
        }

        [Fact]
        public void TaskFilterQueryFindsOnlyTheTaskWhoseFieldEqualsTheCrmId()
        {
            StartedLink();
            var client = new PyrusApiClient("test");
            var auth = client.Auth(Pyrus.Prefix + "api/v4/auth", "front@example.com", "pyrus-key");
            // The register address is built from the ApiUrl the auth answer names, not from the
            // prefix.
            var register = auth.ApiUrl + "forms/1/register";

            // Only the seeded task's field holds CRM-1001, and no task matches another value.
            Assert.Equal(123456789, client.GetTasks(register, "CRM-1001", 1).Tasks.Single().Id);
            Assert.Empty(client.GetTasks(register, "CRM-1002", 1).Tasks);
        }

        [Fact]
        public void ClientParsesTheBodyOfAnErrorStatusAndGivesNullForABodyThatIsNotJson()
        {
            StartedLink();
            var client = new PyrusApiClient("test");
            // 401 with a JSON error body: parsed as an answer without a token, not refused.
            Assert.Null(client.Auth(Pyrus.Prefix + "api/v4/auth", "front@example.com", "wrong key").Token);

            var listener = new HttpListener();
            // A listener on a path under the service's prefix that answers with an HTML page
            // instead of JSON.
            listener.Prefixes.Add(Pyrus.Prefix + "html/");
            listener.Start();
            try
            {
                // Serves exactly one request, the GetForms call below.
                Task.Run(() =>
                {
                    var context = listener.GetContext();
                    var page = Encoding.UTF8.GetBytes("<html><body>Maintenance</body></html>");
                    context.Response.OutputStream.Write(page, 0, page.Length);
                    context.Response.Close();
                });
                // A body that does not parse as JSON gives a null form, and GetForms reports that
                // with this exception.
                Assert.Equal("Form response is null", Assert.Throws<ApplicationException>(() => client.GetForms(Pyrus.Prefix + "html/forms")).Message);
            }
            finally
            {
                // Closed in finally, so the prefix is free again even when the assertion fails.
                listener.Close();
            }
        }
    }
}
