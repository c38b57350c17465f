/*
 * Sets up what the export tests need outside the code under test. It writes mandator and user rows
 * straight into the database and builds an HttpContext whose worker request records the response.
 * Both context helpers and CreatePage end by calling UseAppConfig, which puts the client
 * configuration system back whenever the web one has taken its place. CreatePage hands the context
 * to a Page through the Page's private fields, and StartupScripts reads the page's registered
 * scripts back out of private state. A test creates a context, optionally a page for it, runs an
 * export, flushes the response and then inspects the TestRequest's Headers and Body.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using Veldabex.BizObjects;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;
using Xunit;

// The tests share the process's configuration system and HttpContext.Current.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Veldabex.Export.Tests
{
    /// <summary>Rows the tests need in the database, and a web request to run pages in.</summary>
    internal static class TestData
    {
        /// <summary>
        /// Shared by all tests. Random is not thread-safe, so CreateUser locks on this instance
        /// before drawing an id.
        /// </summary>
        private static readonly Random random = new Random();

        static TestData()
        {
            // Builds one throwaway context on first use of the class, so the configuration check
            // has run before any helper here is called.
            CreateContext();
        }

        public static Guid CreateMandator(ExportFormat participantListFormat = ExportFormat.Excel)
        {
            // The name includes the Guid, so every mandator the tests create has a distinct name.
            // The format enum is stored as its int value.
            Guid id = Guid.NewGuid();
            Database.ExecuteNonQuery("INSERT INTO mandators (id, name, participant_list_export_format) VALUES (@p0, @p1, @p2)",
                id, "Mandator " + id, (int)participantListFormat);
            return id;
        }

        public static AppUser CreateUser(Guid? mandatorId = null, string lastname = "Miller", string surname = "Anna")
        {
            int userId;
            // Ids are drawn from 1000 up to one below int.MaxValue.
            lock (random) { userId = random.Next(1000, int.MaxValue); }
            // Without a mandator id, a new mandator with the default Excel format is created. The
            // logon name and register number are derived from the input, e.g. surname "Anna" and
            // id 4711 give "CORP\anna" and "R-4711".
            Database.ExecuteNonQuery("INSERT INTO users (id, mandator_id, lastname, surname, logonname, registernumber) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                userId, mandatorId ?? CreateMandator(), lastname, surname, "CORP\\" + surname.ToLower(), "R-" + userId);
            // Returns the user as loaded by AppUser.Get, not an object built here.
            return AppUser.Get(userId, true);
        }

        /// <summary>A request to /app/page.aspx; its response is kept in the returned request.</summary>
        public static HttpContext CreateContext(out TestRequest request)
        {
            request = new TestRequest();
            // The context wraps the TestRequest, so whatever the response sends ends up in
            // request.Headers and request.Body.
            var context = new HttpContext(request);
            // The check inside UseAppConfig makes this call do nothing when no swap is needed.
            UseAppConfig();
            return context;
        }

        public static HttpContext CreateContext()
        {
            TestRequest request;
            return CreateContext(out request);
        }

        /// <summary>
        /// HttpContext.Current stays unset for the page, which would otherwise read web.config files.
        /// </summary>
        public static Page CreatePage(HttpContext context)
        {
            var page = new Page();
            // Every non-public instance field of Page typed HttpContext, HttpResponse or
            // HttpRequest gets the matching object, so page.Response and page.Request resolve to
            // this context's.
            foreach (FieldInfo field in typeof(Page).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.FieldType == typeof(HttpContext)) field.SetValue(page, context);
                if (field.FieldType == typeof(HttpResponse)) field.SetValue(page, context.Response);
                if (field.FieldType == typeof(HttpRequest)) field.SetValue(page, context.Request);
            }
            // Repeats the configuration check once the Page has been constructed.
            UseAppConfig();
            return page;
        }

        /// <summary>The startup scripts registered on the page, in order.</summary>
        public static List<string> StartupScripts(Page page)
        {
            var scripts = new List<string>();
            // startupScriptBlocks holds the first entry of a chain of private entry objects. When
            // it is null, no script was registered and the result is empty.
            object entry = typeof(ClientScriptManager).GetField("startupScriptBlocks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page.ClientScript);
            while (entry != null)
            {
                FieldInfo[] fields = entry.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // All string fields of one entry are concatenated into one list element. An entry
                // with no string fields adds an empty string.
                scripts.Add(string.Concat(fields.Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(entry))));
                // The next entry is the field whose type equals the entry's own type. First throws
                // if an entry has no such field.
                entry = fields.First(f => f.FieldType == entry.GetType()).GetValue(entry);
            }
            return scripts;
        }

        /// <summary>
        /// Mono's System.Web puts its web.config reader in place of the configuration system; the
        /// tests read their App.config.
        /// </summary>
        private static void UseAppConfig()
        {
            FieldInfo field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            // Acts only when the private field exists and currently holds an
            // HttpConfigurationSystem; otherwise the configuration system is left as it is.
            if (field != null && field.GetValue(null).GetType().Name == "HttpConfigurationSystem")
            {
                Type client = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
                // ClientConfigurationSystem is internal, so it is created through its non-public
                // constructor and written into the static field.
                field.SetValue(null, Activator.CreateInstance(client, true));
            }
        }
    }

    /// <summary>Keeps the status, headers and body that the application sends.</summary>
    internal class TestRequest : SimpleWorkerRequest
    {
        /// <summary>
        /// The base request serves page.aspx under the virtual path /app from the temp directory,
        /// with an empty query string.
        /// </summary>
        public TestRequest() : base("/app", Path.GetTempPath(), "page.aspx", "", new StringWriter()) { }

        /// <summary>
        /// Header names are compared case-insensitively, so tests can ask for "content-disposition"
        /// or "Content-Disposition". A header sent twice keeps its last value.
        /// </summary>
        public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public MemoryStream Body { get; } = new MemoryStream();

        /// <summary>
        /// Known headers arrive as an index and are stored under the name
        /// GetKnownResponseHeaderName gives for it.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { Headers[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Headers[name] = value; }
        /// <summary>
        /// Body chunks sent from byte arrays are appended to Body instead of the base writer, and
        /// Body is never reset between flushes.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length) { Body.Write(data, 0, length); }
    }
}
