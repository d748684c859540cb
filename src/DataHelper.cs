/*
 * Keeps the client's configuration in Data.xml: a list of app entries, a login user, a server API
 * address and an update timestamp, with a separate logUser.json file for a cached user text. Every
 * public method loads the file fresh and, if it changes anything, saves it back, so nothing is
 * cached between calls. Apps are matched by their name attribute through FindAppNode. Each saved
 * app gets a date0 stamp, which GetNewestUpdateData compares against a caller's time to pick
 * changed apps. updateClientData applies the same fields from server JSON and also refreshes
 * updatetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using LitJson;

namespace PelsaLin
{
    //解析类
    public class DataHelper
    {
        /// <summary>
        /// One shared instance; it holds no fields, so it only gives callers a common access point.
        /// </summary>
        public static DataHelper m_dhelper = new DataHelper();
        // 默认启动应用系统
        public Hashtable GetStartApp()
        {
            // Stays null when no app has start "1". The loop never breaks, so if several apps are
            // marked, the last one in document order is returned.
            Hashtable sApp = null;
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            // GetElementsByTagName finds app elements at any depth, while FindAppNode only looks
            // under /smdroot/list.
            XmlNodeList list = doc.GetElementsByTagName("app");
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode xn = list[i];
                // The indexer gives null for a missing attribute, so an app without start makes
                // the .Value call throw.
                string start = xn.Attributes["start"].Value;
                if (start == "1")
                {
                    sApp = new Hashtable();
                    sApp["name"] = xn.Attributes["name"].Value;
                    sApp["url"] = xn.Attributes["url"].Value;
                    sApp["start"] = xn.Attributes["start"].Value;
                }
            }
            return sApp;
        }
        // 返回自己配置的所有应用系统
        public List<Hashtable> GetMyApps()
        {
            // Returns an empty list when the file has no app elements.
            List<Hashtable> lists = new List<Hashtable>();
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            XmlNodeList list = doc.GetElementsByTagName("app");
            for (int i = 0; i < list.Count; i++)
            {
                XmlNode xn = list[i];
                // date0 is left out here, although SaveOneApp and _updateOneData always write it.
                Hashtable oneApp = new Hashtable();
                oneApp["name"] = xn.Attributes["name"].Value;
                oneApp["url"] = xn.Attributes["url"].Value;
                oneApp["start"] = xn.Attributes["start"].Value;
                oneApp["aztid"] = xn.Attributes["aztid"].Value;
                oneApp["acode"] = xn.Attributes["acode"].Value;
                oneApp["apwd"] = xn.Attributes["apwd"].Value;
                lists.Add(oneApp);
            }
            return lists;
        }
        // 根据应用系统名称，查找应用系统参数
        public Hashtable GetOneApp(string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            // A null node means the name is unknown, and the caller then gets null instead of a
            // table.
            XmlNode xn = FindAppNode(doc, name);
            Hashtable oneApp = null;
            if (xn != null)
            {
                oneApp = new Hashtable();
                oneApp["name"] = xn.Attributes["name"].Value;
                oneApp["url"] = xn.Attributes["url"].Value;
                oneApp["start"] = xn.Attributes["start"].Value;
                oneApp["aztid"] = xn.Attributes["aztid"].Value;
                oneApp["acode"] = xn.Attributes["acode"].Value;
                oneApp["apwd"] = xn.Attributes["apwd"].Value;
            }
            return oneApp;
        }

        //按名称查找应用节点
        private XmlNode FindAppNode(XmlDocument doc, string name)
        {
            // Returns the first app whose name matches with ordinal, case-sensitive string
            // equality. Apps without a name attribute are skipped.
            XmlNodeList apps = doc.SelectNodes("/smdroot/list/app");
            foreach (XmlNode app in apps)
            {
                XmlAttribute attr = app.Attributes["name"];
                if (attr != null && attr.Value == name)
                {
                    return app;
                }
            }
            return null;
        }

        // 保存一个APP信息
        public void SaveOneApp(Hashtable item)
        {
            //获取xml
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            // All six keys must be present; a missing key makes ToString throw before anything is
            // written.
            string name = item["name"].ToString();
            string url = item["url"].ToString();
            string aztid = item["aztid"].ToString();
            string acode = item["acode"].ToString();
            string apwd = item["apwd"].ToString();
            string start = item["start"].ToString();
            // One stamp is shared by the demoted app and the saved app, so both count as changed
            // for GetNewestUpdateData.
            string date0 = DateTime.Now.ToString();
            //清除以前的启动应用标记
            if (start == "1")
            {
                // Keeps a single start app. If the app being saved is already the start app, it is
                // demoted here and set back to "1" below.
                XmlNode old = doc.SelectSingleNode("/smdroot/list/app[@start='1']");
                if (old != null)
                {
                    XmlElement oldStartApp = (XmlElement)old;
                    oldStartApp.SetAttribute("start", "0");
                    oldStartApp.SetAttribute("date0", date0);
                }
            }
            //先从配置文件根据名称查找节点
            XmlNode appRoot = doc.SelectSingleNode("/smdroot/list");
            // Works as an upsert keyed by name: an existing node is overwritten in place,
            // otherwise a new app is appended under /smdroot/list. Saving under a new name adds a
            // second entry rather than renaming the old one.
            XmlNode xn = FindAppNode(doc, name);
            if (xn == null)
            {
                xn = doc.CreateElement("app");
                appRoot.AppendChild(xn);
            }
            XmlElement appNode = (XmlElement)xn;
            appNode.SetAttribute("name", name);
            appNode.SetAttribute("url", url);
            appNode.SetAttribute("aztid", aztid);
            appNode.SetAttribute("acode", acode);
            appNode.SetAttribute("apwd", apwd);
            appNode.SetAttribute("date0", date0);
            appNode.SetAttribute("start", start);
            // Writes the whole document back, including the demotion of the previous start app.
            doc.Save("Data.xml");
        }
        //获取门户服务器api地址
        public string GetServerApi()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            XmlNode xn = doc.SelectSingleNode("/smdroot/serverapi");
            // If there is no serverapi element, xn is null and reading InnerText throws.
            return xn.InnerText;
        }

        // 获取当前登陆用户
        public void GetCurSignUser(ref string code, ref string pwd)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            XmlNode val = doc.SelectSingleNode("/smdroot/loginuser/user");
            if (val != null)
            {
                code = val.Attributes["code"].Value;
                pwd = val.Attributes["pwd"].Value;
            }
        }
        //设置当前登陆用户
        public void SetCurSignUser(string code, string pwd)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            //先从配置文件查找节点
            XmlNode xnroot = doc.SelectSingleNode("/smdroot/loginuser");
            // /smdroot/loginuser must already exist, because only the user child is created when
            // it is missing.
            XmlNode xn = doc.SelectSingleNode("/smdroot/loginuser/user");
            if (xn == null)
            {
                xn = doc.CreateElement("user");
                xnroot.AppendChild(xn);
            }
            XmlElement xe = (XmlElement)xn;
            xe.SetAttribute("code", code);
            xe.SetAttribute("pwd", pwd);
            doc.Save("Data.xml");
        }
        //更新数据前优先获取当前数据配置用户在和门户进行对比
        public Hashtable GetClientLoginUser()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            // Takes the first user element anywhere in the document, and returns null when there
            // is none.
            XmlNodeList list = doc.GetElementsByTagName("user");
            Hashtable ht = null;
            if (list.Count > 0)
            {
                XmlNode val = list[0];
                ht = new Hashtable();
                ht["code"] = val.Attributes["code"].Value;
                ht["pwd"] = val.Attributes["pwd"].Value;
            }
            return ht;
        }
        //把门户的用户重新赋值
        public void SetClientLoginUser(string ucode, string pwd)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            XmlNodeList list = doc.GetElementsByTagName("user");
            //还没有用户时，由SetCurSignUser新建user节点
            if (list.Count == 0)
            {
                SetCurSignUser(ucode, pwd);
                return;
            }
            // This path only edits existing attributes, so both code and pwd must already be on
            // the user element.
            XmlNode val = list[0];
            val.Attributes["code"].Value = ucode;
            val.Attributes["pwd"].Value = pwd;
            doc.Save("Data.xml");
        }

        //得到数据最后一次更新时间
        public string getLasterUpdateTime()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            // XmlNodeList's indexer gives null when the list is empty, so a missing updatetime
            // element throws on InnerText.
            XmlNodeList xlist = doc.GetElementsByTagName("updatetime");
            XmlNode xn = xlist[0];
            return xn.InnerText;
        }
        /// <summary>
        /// Changes only the in-memory document. The caller must save it, as updateClientData does.
        /// </summary>
        public void setLasterUpdateTime(ref XmlDocument doc)
        {
            XmlNode xn = doc.SelectSingleNode("/smdroot/updatetime");
            xn.InnerText = DateTime.Now.ToString();
        }
        /// <summary>
        /// Standalone version that loads, stamps and saves in one call.
        /// </summary>
        public void setLasterUpdateTime()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            XmlNode xn = doc.SelectSingleNode("/smdroot/updatetime");
            xn.InnerText = DateTime.Now.ToString();
            doc.Save("Data.xml");
        }

        //更新客户机的一个应用
        private void _updateOneData(JsonData item, ref XmlDocument doc)
        {
            string name = item["cname"].ToString();
            string url = item["http"].ToString();
            string port = item["port"].ToString();
            if (port != "") url += ":" + port;
            string aztid = item["aztid"].ToString();
            string acode = item["acode"].ToString();
            string apwd = item["apwd"].ToString();
            string start = item["start"].ToString();
            // The stamp comes from the server data, not from the local clock, so the server's
            // change time is kept.
            string date0 = item["date0"].ToString();
            //先从配置文件根据名称查找节点
            XmlNode appRoot = doc.SelectSingleNode("/smdroot/list");
            // Same upsert by name as SaveOneApp. Here start is copied as given, and other apps'
            // start flags are not touched.
            XmlNode xn = FindAppNode(doc, name);
            if (xn == null)
            {
                xn = doc.CreateElement("app");
                appRoot.AppendChild(xn);
            }
            XmlElement appNode = (XmlElement)xn;
            appNode.SetAttribute("name", name);
            appNode.SetAttribute("url", url);
            appNode.SetAttribute("aztid", aztid);
            appNode.SetAttribute("acode", acode);
            appNode.SetAttribute("apwd", apwd);
            appNode.SetAttribute("date0", date0);
            appNode.SetAttribute("start", start);
        }

        /// <summary>
        /// Expects items to be a JSON array of app objects. All of them are applied to one
        /// document, which is saved once after the update time is set. An exception partway through
        /// therefore leaves the file as it was.
        /// </summary>
        public void updateClientData(JsonData items)
        {
            //获取xml
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            foreach (JsonData item in items)
            {
                _updateOneData(item, ref doc);
            }
            setLasterUpdateTime(ref doc);
            doc.Save("Data.xml");
        }

        //比较获取最新更新的数据
        public List<Hashtable> GetNewestUpdateData(string date0)
        {
            // Both this value and the stored stamps are parsed with the current culture, the same
            // format DateTime.Now.ToString produced.
            DateTime dt0 = Convert.ToDateTime(date0);
            XmlDocument doc = new XmlDocument();
            doc.Load("Data.xml");
            List<XmlNode> newlist = new List<XmlNode>();
            //比较更新时间，取增加和被修改的数据
            XmlNodeList list = doc.SelectNodes("/smdroot/list/app");
            foreach (XmlNode xn in list)
            {
                string vdate = xn.Attributes["date0"].Value;
                DateTime appDate = Convert.ToDateTime(vdate);
                // The comparison is strict. With dt0 at 10:00:00, an app stamped 10:00:00 is
                // excluded and one stamped 10:00:01 is included.
                if (appDate > dt0)
                {
                    newlist.Add(xn);
                }
            }

            //转换成hashtable返回
            List<Hashtable> newApps = new List<Hashtable>();
            foreach (XmlNode x in newlist)
            {
                Hashtable oneApp = new Hashtable();
                // Keys match what _updateOneData reads, so these tables have the shape that method
                // expects. port is empty because url already holds any port, so it is not appended
                // twice.
                oneApp["cname"] = x.Attributes["name"].Value;
                oneApp["http"] = x.Attributes["url"].Value;
                oneApp["start"] = x.Attributes["start"].Value;
                oneApp["port"] = "";
                oneApp["aztid"] = x.Attributes["aztid"].Value;
                oneApp["acode"] = x.Attributes["acode"].Value;
                oneApp["apwd"] = x.Attributes["apwd"].Value;
                oneApp["date0"] = x.Attributes["date0"].Value;
                newApps.Add(oneApp);
            }
            return newApps;
        }
        //手机增加对当前登陆用户的缓存
        public string ReadCurUserInfor()
        {
            // Reads the whole file as text; a missing file makes the StreamReader constructor
            // throw.
            StreamReader reader = new StreamReader("logUser.json");
            string json = reader.ReadToEnd();
            reader.Close();
            return json;
        }
        public void WriteCurUserInfor(string cont)
        {
            // The false argument truncates any existing file instead of appending to it.
            StreamWriter writer = new StreamWriter("logUser.json", false);
            writer.Write(cont);
            writer.Close();
        }
    }
}
