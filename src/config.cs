/*
 * Loads host settings and a local list of versioned file entries from XML files under APP_PATH,
 * parses update XML text into UpdateNode lists, finds entries by name and writes the list back.
 * State is shared through static fields. loadConfigFile fills webRoot. loadUpdateFile replaces
 * localUpdateList, which getLocalUpdateNode and saveUpdateFile then read. Load and parse errors
 * are logged through FormMain.logger and reported as false, null or an empty list, while
 * saveUpdateFile lets its errors propagate.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace TellaDex
{
    /// <summary>
    /// One file entry, with all four values kept as the raw attribute strings, so Size and Version
    /// are never parsed or checked here.
    /// </summary>
    public class UpdateNode
    {
        public string Name = "";
        public string Version = "";
        public string Size = "";
        public string Url = "";

        public UpdateNode(string Name, string Version, string Size, string Url)
        {
            this.Name = Name;
            this.Version = Version;
            this.Size = Size;
            this.Url = Url;
        }
    }

    public class Config
    {
        public const string MAIN_EXE = "GPS_Client";
        public const string CONFIG_FILE = "client.xml";
        public const string UPDATE_FILE = "update.xml";
        public const string REMOTE_UPDATE_FILE = "/version/client/update.xml";
        public const string REMOTE_FILE_PATH = "/version/client/update/";

        public static bool bSelfStart = false;
        /// <summary>
        /// File names are joined to this by plain concatenation, so it must end with a path
        /// separator to point inside the folder.
        /// </summary>
        public static string APP_PATH = "";
        /// <summary>
        /// Stays empty when the config has no hosts element.
        /// </summary>
        public static string webRoot = "";

        /// <summary>
        /// 加载配置文件
        /// </summary>
        /// <returns>
        /// 加载成功返回true
        /// 加载失败返回false
        /// </returns>
        public static bool loadConfigFile()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                doc.XmlResolver = null;
                doc.Load(APP_PATH + CONFIG_FILE);
                
                XmlElement root = doc.DocumentElement;
                XmlNodeList nlhosts = root.GetElementsByTagName("hosts");

                // With no hosts element, webRoot keeps its previous value and the load still
                // counts as a success.
                if (nlhosts.Count > 0)
                {
                    string host     = readXmlNode(nlhosts.Item(0) as XmlElement, "host");
                    // A missing host or webport element, or a non-numeric port, throws before
                    // webRoot is touched, and the catch returns false.
                    int webport     = int.Parse(readXmlNode(nlhosts.Item(0) as XmlElement, "webport"));

                    webRoot = "http://" + host;
                    if (webport != 80)
                    {
                        webRoot += ":" + webport;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, null);
                return false;
            }
        }

        public static bool loadUpdateFile()
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(APP_PATH + UPDATE_FILE, System.Text.Encoding.GetEncoding("UTF-8"));
                string content = sr.ReadToEnd();
                // If the file can't be opened or read, the exception fires before this line and
                // the existing list is left as it was.
                localUpdateList.Clear();
                // Malformed content still returns true, leaving an empty list.
                localUpdateList = Config.parseUpdateFile(content);
                return true;
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, null);
                return false;
            }
            finally
            {
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
            }
        }

        public static List<UpdateNode> parseUpdateFile(string content)
        {
            List<UpdateNode> UpdateList = new List<UpdateNode>();
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(content);
                
                // Matches UpdateNode elements at any depth, not only direct children of the root.
                XmlNodeList nlnodes = doc.GetElementsByTagName("UpdateNode");
                for(int i = 0; i < nlnodes.Count; i++)
                {
                    // An element missing any of the four attributes throws on .Value and is
                    // skipped silently, so the list holds only complete entries.
                    try
                    {
                        string Name = nlnodes[i].Attributes["Name"].Value;
                        string Version = nlnodes[i].Attributes["Version"].Value;
                        string Size = nlnodes[i].Attributes["Size"].Value;
                        string Url = nlnodes[i].Attributes["Url"].Value;
                        UpdateList.Add(new UpdateNode(Name, Version, Size, Url));
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, null);
            }
            return UpdateList;
        }

        public static UpdateNode getLocalUpdateNode(string Name)
        {
            try
            {
                foreach (UpdateNode _node in localUpdateList)
                {
                    // Matching uses the current culture and ignores case, and with duplicate names
                    // the first entry wins. A null Name throws, which is logged, and null is
                    // returned.
                    if (Name.Equals(_node.Name, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return _node;
                    }
                }
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, null);
            }
            return null;
        }

        public static void saveUpdateFile()
        {
            XmlDocument doc = new XmlDocument();
            // The file is rebuilt from scratch each time, so any elements or attributes besides
            // the four written here are dropped.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><UpdateList></UpdateList>");
            XmlElement root = doc.DocumentElement;
            foreach (UpdateNode node in localUpdateList)
            {
                XmlElement xmlnode = doc.CreateElement("UpdateNode");
                xmlnode.SetAttribute("Name", node.Name);
                xmlnode.SetAttribute("Version", node.Version);
                xmlnode.SetAttribute("Size", node.Size);
                xmlnode.SetAttribute("Url", node.Url);
                root.AppendChild(xmlnode);
            }
            doc.Save(APP_PATH + UPDATE_FILE);
        }

        public static string getPathName(string name)
        {
            // "a\\b\\c.exe" gives "a\\b", and a name without a backslash gives "".
            int iPos = name.LastIndexOf('\\');
            return iPos < 0 ? "" : name.Substring(0, iPos);
        }
        public static string getFileName(string name)
        {
            // With no backslash, LastIndexOf returns -1, so the whole name is returned.
            return name.Substring(name.LastIndexOf('\\') + 1);
        }

        private static string readXmlNode(XmlElement node, string name)
        {
            // Takes the first descendant with that tag and throws when there is none.
            return node.GetElementsByTagName(name)[0].InnerText;
        }
        public static List<UpdateNode> localUpdateList = new List<UpdateNode>();
    }
}
