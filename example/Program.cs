/*
 * Puts two apps into the store behind the shared DataHelper, marking only the second as the start
 * app. It then prints that start app and every stored app.
 */
using System;
using System.Collections;
using System.IO;
using PelsaLin;

namespace Example
{
    public class Program
    {
        public static void Main()
        {
            // DataHelper reads Data.xml from the working directory: use the copy in the build output
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            // m_dhelper is a static member, so no DataHelper is constructed here; the working
            // directory must already be set before it reads Data.xml.
            DataHelper dh = DataHelper.m_dhelper;
            dh.SaveOneApp(NewApp("mail", "http://localhost:8081/mail", "0"));
            dh.SaveOneApp(NewApp("office", "http://localhost:8082/office", "1"));

            Hashtable start = dh.GetStartApp();
            Console.WriteLine("start app: " + start["name"] + " " + start["url"]);
            foreach (Hashtable app in dh.GetMyApps())
            {
                Console.WriteLine("app: " + app["name"] + " " + app["url"] + " start=" + app["start"]);
            }
        }

        /// <summary>
        /// Fills all six keys the store reads, each as a string, with fixed demo credentials.
        /// </summary>
        private static Hashtable NewApp(string name, string url, string start)
        {
            Hashtable app = new Hashtable();
            app["name"] = name;
            app["url"] = url;
            app["aztid"] = "1";
            app["acode"] = "demo";
            app["apwd"] = "demo";
            app["start"] = start;
            return app;
        }
    }
}
