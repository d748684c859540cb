/*
 * Exercises DataHelper against a private copy of Data.xml. Each test's constructor copies the
 * built file into a new temp folder and makes it the working directory. Dispose then restores the
 * old directory and deletes the folder, so every test starts from the same file contents. The
 * working directory is process-wide, which is why parallel test runs are turned off. Each test
 * drives DataHelper through save, read and update calls and asserts on what reads back.
 */
using System;
using System.Collections;
using System.IO;
using LitJson;
using PelsaLin;
using Xunit;

// the tests change the process-wide working directory
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaLin.Tests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so the constructor and Dispose run around every
    /// single test.
    /// </summary>
    public class DataHelperTests : IDisposable
    {
        private readonly string m_oldDir = Directory.GetCurrentDirectory();
        private readonly string m_dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Taken from the static member rather than constructed; state is reset by giving each test
        /// a fresh Data.xml in its working directory.
        /// </summary>
        private readonly DataHelper m_dh = DataHelper.m_dhelper;

        public DataHelperTests()
        {
            Directory.CreateDirectory(m_dir);
            // Writing to a copy keeps the build output's Data.xml unchanged for the next test; the
            // folder is new, so File.Copy finds no existing file.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Data.xml"), Path.Combine(m_dir, "Data.xml"));
            // Must come before any DataHelper call, since Data.xml is read from the working
            // directory.
            Directory.SetCurrentDirectory(m_dir);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(m_oldDir);
            // Recursive, so anything written beside the copied file is removed as well.
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Credentials are derived from the name, e.g. "mail" gives acode "c-mail" and apwd
        /// "p-mail", so an assertion can tell which app's fields came back.
        /// </summary>
        private static Hashtable App(string name, string url, string start)
        {
            Hashtable app = new Hashtable();
            app["name"] = name;
            app["url"] = url;
            app["aztid"] = "7";
            app["acode"] = "c-" + name;
            app["apwd"] = "p-" + name;
            app["start"] = start;
            return app;
        }

        [Fact]
        public void GetStartApp_IsNullUntilAnAppHasStartOne()
        {
            m_dh.SaveOneApp(App("mail", "http://localhost/mail", "0"));
            // The fresh Data.xml has no app with start "1" yet, so the lookup gives null.
            Assert.Null(m_dh.GetStartApp());
            m_dh.SaveOneApp(App("office", "http://localhost/office", "1"));
            Hashtable start = m_dh.GetStartApp();
            Assert.Equal("office", start["name"]);
            Assert.Equal("http://localhost/office", start["url"]);
        }

        [Fact]
        public void SaveOneApp_AddsNewUpdatesKnownAndMovesTheStartMark()
        {
            m_dh.SaveOneApp(App("mail", "http://localhost/mail", "1"));
            m_dh.SaveOneApp(App("office", "http://localhost/office", "0"));
            // Same name as the earlier save, so the app is updated rather than added; the count
            // stays 2, and its start "1" turns mail's mark back to "0".
            m_dh.SaveOneApp(App("office", "http://localhost/office2", "1"));
            Assert.Equal(2, m_dh.GetMyApps().Count);
            Assert.Equal("http://localhost/office2", m_dh.GetOneApp("office")["url"]);
            Assert.Equal("1", m_dh.GetOneApp("office")["start"]);
            Assert.Equal("0", m_dh.GetOneApp("mail")["start"]);
        }

        [Fact]
        public void GetMyApps_ListsEveryAppWithAllItsFields()
        {
            m_dh.SaveOneApp(App("mail", "http://localhost/mail", "0"));
            m_dh.SaveOneApp(App("office", "http://localhost/office", "1"));
            var apps = m_dh.GetMyApps();
            Assert.Equal(2, apps.Count);
            Hashtable want = App("mail", "http://localhost/mail", "0");
            foreach (string key in new[] { "name", "url", "aztid", "acode", "apwd", "start" })
            {
                // Index 0 is mail because the list comes back in save order.
                Assert.Equal(want[key], apps[0][key]);
            }
            Assert.Equal("office", apps[1]["name"]);
        }

        [Fact]
        public void GetOneApp_FindsByNameAndIsNullForAnUnknownName()
        {
            m_dh.SaveOneApp(App("mail", "http://localhost/mail", "0"));
            Assert.Equal("c-mail", m_dh.GetOneApp("mail")["acode"]);
            Assert.Null(m_dh.GetOneApp("nothere"));
        }

        [Fact]
        public void GetServerApi_ReturnsTheServerApiText()
        {
            // The expected text must match the Data.xml shipped with the tests.
            Assert.Equal("http://localhost:8080/api/", m_dh.GetServerApi());
        }

        [Fact]
        public void CurSignUser_GetLeavesValuesUntilSetAddsTheUser()
        {
            // Seeded values show whether Get writes the refs when no user has been set.
            string code = "before", pwd = "before";
            m_dh.GetCurSignUser(ref code, ref pwd);
            Assert.Equal("before", code);
            Assert.Equal("before", pwd);
            m_dh.SetCurSignUser("u1", "p1");
            m_dh.SetCurSignUser("u2", "p2");
            m_dh.GetCurSignUser(ref code, ref pwd);
            Assert.Equal("u2", code);
            Assert.Equal("p2", pwd);
        }

        [Fact]
        public void ClientLoginUser_IsNullWithoutUserAndSetReplacesIt()
        {
            // Null before any user exists; a signed user is set first, before the client login is
            // stored.
            Assert.Null(m_dh.GetClientLoginUser());
            m_dh.SetCurSignUser("u1", "p1");
            m_dh.SetClientLoginUser("portal", "secret");
            Hashtable user = m_dh.GetClientLoginUser();
            Assert.Equal("portal", user["code"]);
            Assert.Equal("secret", user["pwd"]);
        }

        [Fact]
        public void LasterUpdateTime_SetWritesThePresentTime()
        {
            // Starting a second early allows for a stored time that drops fractions of a second.
            DateTime before = DateTime.Now.AddSeconds(-1);
            m_dh.setLasterUpdateTime();
            DateTime read = Convert.ToDateTime(m_dh.getLasterUpdateTime());
            Assert.InRange(read, before, DateTime.Now);
        }

        [Fact]
        public void UpdateClientData_MergesPortalAppsAndSetsTheUpdateTime()
        {
            m_dh.SaveOneApp(App("mail", "http://localhost/old", "0"));
            DateTime before = DateTime.Now.AddSeconds(-1);
            JsonData items = JsonMapper.ToObject(
                "[{\"cname\":\"mail\",\"http\":\"http://localhost\",\"port\":\"8081\",\"aztid\":\"1\",\"acode\":\"a\",\"apwd\":\"b\",\"start\":\"1\",\"date0\":\"2026-01-02 10:00:00\"}," +
                "{\"cname\":\"crm\",\"http\":\"http://localhost/crm\",\"port\":\"\",\"aztid\":\"2\",\"acode\":\"c\",\"apwd\":\"d\",\"start\":\"0\",\"date0\":\"2026-01-02 10:00:00\"}]");
            m_dh.updateClientData(items);
            Assert.Equal(2, m_dh.GetMyApps().Count);
            Hashtable mail = m_dh.GetOneApp("mail");
            Assert.Equal("http://localhost:8081", mail["url"]);
            Assert.Equal("a", mail["acode"]);
            Assert.Equal("1", mail["start"]);
            Assert.Equal("http://localhost/crm", m_dh.GetOneApp("crm")["url"]);
            Assert.InRange(Convert.ToDateTime(m_dh.getLasterUpdateTime()), before, DateTime.Now);
        }

        [Fact]
        public void GetNewestUpdateData_ReturnsOnlyLaterAppsInPortalNames()
        {
            m_dh.updateClientData(JsonMapper.ToObject(
                "[{\"cname\":\"old\",\"http\":\"http://localhost/old\",\"port\":\"\",\"aztid\":\"1\",\"acode\":\"a\",\"apwd\":\"b\",\"start\":\"0\",\"date0\":\"2020-01-01 00:00:00\"}," +
                "{\"cname\":\"new\",\"http\":\"http://localhost/new\",\"port\":\"\",\"aztid\":\"2\",\"acode\":\"c\",\"apwd\":\"d\",\"start\":\"1\",\"date0\":\"2026-01-02 10:00:00\"}]"));
            // The cutoff lies between 2020 and 2026, so only "new" qualifies, returned under the
            // portal field names such as cname and date0.
            var newest = m_dh.GetNewestUpdateData("2025-06-01 00:00:00");
            Assert.Single(newest);
            Assert.Equal("new", newest[0]["cname"]);
            Assert.Equal("http://localhost/new", newest[0]["http"]);
            Assert.Equal("", newest[0]["port"]);
            Assert.Equal("2026-01-02 10:00:00", newest[0]["date0"]);
        }

        [Fact]
        public void CurUserInfor_ReadsBackWhatWasWritten()
        {
            m_dh.WriteCurUserInfor("{\"code\":\"u1\"}");
            // The second write replaces the first rather than appending to it.
            m_dh.WriteCurUserInfor("{\"code\":\"u2\"}");
            Assert.Equal("{\"code\":\"u2\"}", m_dh.ReadCurUserInfor());
        }
    }
}
