/*
 * Checks a remote update descriptor against the local conf.xml and, when asked, downloads the
 * listed files one at a time and swaps them into the application folder. Static fields hold the
 * server base URL, the file list and the download position, so the static readers and the instance
 * download chain share one state. GetNewVesionStatus should run before UpdaterStart, because
 * reading the server time is what stores NewVesionDate locally, and the completion handler copies
 * that value into CurrentVesionDate after the last file. Download errors, a zero package size, a
 * failed list read and the last completed file all end in UpdaterClose, which starts the main
 * program and exits the updater.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.IO;
using System.Xml;

namespace gdwzcx
{
    class CheckUpdateStatus
    {
        /**
         * 描述：判断当前应用程序（EXE文件）是否为最新版本
         **/


        
        private WebClient downWebClient = new WebClient();

        /// <summary>
        /// Overwritten from the ProcName key each time GetCurrentVesion runs.
        /// </summary>
        static string procName = "weizhangchaxun";

        /// <summary>
        /// Read once when the type is initialized, from conf.xml relative to the working directory;
        /// it is used as a URL prefix, so it must end with a slash for "AutoUpdater/..." to be
        /// appended directly.
        /// </summary>
        static string dirPath = GetConfigValue("conf.xml", "Url");
        /// <summary>
        /// 升级包的尺寸
        /// </summary>
        static long size = 0;
        //升级包中文件的数量
        static int count = 0;
        //升级包中文件的list
        static string[] fileNames;
        //计数当前下载到第几个文件
        static int num = 0;
        //当前已经下载的文件的总大小
        static long upsize = 0;
        //当前下载文件的名字
        static string fileName;
        //当前下载文件的大小值
        static long filesize;
        //启动更新器线程
        private Thread updateThread;
        //要关闭的程序
        private Process[] processes;


        /// <summary>
        /// 读取当前应用程序的版本信息
        /// </summary>
        /// <returns></returns>
        internal static string GetCurrentVesion()
        {
            //此版本字符串，格式类似"20090801152350"
            string currentVerStr = "";            
            currentVerStr = GetConfigValue("conf.xml", "CurrentVesionDate");
            // Side effect: refreshes the static procName whenever the version is read.
            procName = GetConfigValue("conf.xml", "ProcName");
            return currentVerStr;
        }

        /// <summary>
        /// 通过FTP，判断当前的文件是否和FTP上的文件一致，来判断是否要升级
        /// </summary>
        /// <returns>当前的文件版本状态，true表示新的文件，false表示旧文件</returns>
        internal static bool GetNewVesionStatus()
        {
            //最后的更新时间，格式类似"20090801152350"
            string lastUpTime;
            //读取当前服务器上的时间
            lastUpTime = GetTheLastUpdateTime(dirPath);
            //当前的程序时间
            string csTime = GetConfigValue("conf.xml", "CurrentVesionDate");
            // The stamps are compared as strings, which follows time order only when both use the
            // same fixed-width digit layout, e.g. "20090801152350" sorts after "20090701000000".
            // When the server cannot be reached lastUpTime is "", which sorts before any non-empty
            // local stamp, so no update is reported.
            if(lastUpTime.CompareTo(csTime) == 1)
            {
                return true;
            }
            else
            {
                return false;
            }
     
        }


        /// <summary>
        /// 升级控制器开始
        /// </summary>
        internal void UpdaterStart()
        {

            //下载类绑定一个下载进度的event
            downWebClient.DownloadProgressChanged += new
            DownloadProgressChangedEventHandler(downWebClient_DownloadProgressChanged);
            //下载完毕后绑定一个子操作
            downWebClient.DownloadFileCompleted += new AsyncCompletedEventHandler(
            //委托方法               
                delegate(object wcsender, AsyncCompletedEventArgs e)
                {
                    //判断下载中是否出现错误
                    if (e.Error != null)
                    {
                        // A failed transfer arrives here through e.Error rather than as an
                        // exception from DownloadFileAsync, and it ends the whole update without
                        // fetching the remaining files.
                        MeBox(e.Error.Message);
                        //下载出错时也关闭更新器，下次启动再更新
                        UpdaterClose();
                    }
                    else
                    {
                        //当更新包内的当前文件下载到指定目录后，进行覆盖
                        //判断要覆盖的文件是否存在
                        if (File.Exists(Application.StartupPath + "\\" + fileName))
                        {
                            //如果存在就删除
                            File.Delete(Application.StartupPath + "\\" + fileName);
                        }
                        //移动下载后的文件，到指定的目录下
                        File.Move(Application.StartupPath + "\\AutoUpdater\\" + fileName, Application.StartupPath + "\\" + fileName);
                        //把刚下载的已经替换的文件的大小值累加上，用来做最后的平均值
                        upsize = upsize + filesize;

                        //如果升级包中的文件列表没有下载完成，就下载下一个
                        if (fileNames.Length > num)
                        {
                            // num was already advanced by the previous DownloadFile call, so it is
                            // the index of the next file: with three files, DownloadFile(0) leaves
                            // num at 1, the next two completions start files 1 and 2, and after
                            // the third 3 > 3 fails and the finishing branch runs. Starting the
                            // next file only from here keeps one operation at a time on the shared
                            // WebClient, which rejects a second concurrent async call.
                            DownloadFile(num);
                        }
                        else
                        {
                            //下载完了最后一个文件后，更新配置文件
                            SetConfigValue("conf.xml", "CurrentVesionDate",
                            GetConfigValue("conf.xml", "NewVesionDate"));
                            //下载完毕后关闭更新器
                            UpdaterClose();
                        }
                    }
                }
            );
            //得到升级包的大小
            size = GetUpdateSize(dirPath + "AutoUpdater/AutoUpdater.xml");
            //如果升级包的大小值为0,则关闭更新器
            if (size == 0)
            {
                // Zero covers both a descriptor without an UpdateSize element and an unreachable
                // server, since GetUpdateSize returns 0 after catching the WebException.
                UpdaterClose();
                // Application.Exit does not stop this method, so the return keeps it from going on
                // to list and download files.
                return;
            }
            //用来计算当前是第几个要下载的文件，每次下载输书之前把num置为0
            num = 0;
            //当前已经下载的文件的总大小，每次下载输书之前把upsize置为0
            upsize = 0;
            //把当前升级文件的列表弄成数组，方便Order来遍历
            UpdateList();
            // UpdateList leaves fileNames as it was when reading the descriptor fails.
            if (fileNames != null)
            {
                //开始下载第一个文件
                DownloadFile(0);
            }
        }

        /// <summary>
        /// 取得升级包的尺寸
        /// </summary>
        /// <returns></returns>
        static long GetUpdateSize(string filePath)
        {
            // Stays 0 when the UpdateSize element is absent or the request fails, which
            // UpdaterStart treats as nothing to update.
            long updateSize = 0;
            try
            {
                //创建一个WebClient 的实例 
                WebClient MyWebClient = new WebClient();
                Stream strmUpdateXml = MyWebClient.OpenRead(filePath);
                //创建一个XMlTextReader对象，读取xml文件。
                XmlTextReader reader = new XmlTextReader(strmUpdateXml);
                // Clearing the resolver keeps the reader from fetching external DTDs or entities
                // named in the downloaded XML.
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    //查找到尺寸一项，并读出它的尺寸值
                    if (reader.Name == "UpdateSize")
                    {
                        // Only the first UpdateSize element counts; a missing Size attribute gives
                        // null, which Convert.ToInt64 turns into 0.
                        updateSize = Convert.ToInt64(reader.GetAttribute("Size"), CultureInfo.InvariantCulture);
                        //找到尺寸项后就跳出，节省读取时间，下同
                        break;
                    }
                }
                reader.Close();
                strmUpdateXml.Close();
            }
            catch (WebException webex)
            {
                MeBox(webex.Message);
            }

            return updateSize;
        }



        /// <summary>
        /// 遍历升级程序，遍历出要下载的文件列表
        /// </summary>
        static void UpdateList()
        {
            //定义升级包xml文件
            string uptradeDocPath = dirPath + "AutoUpdater/AutoUpdater.xml";
            try
            {
                WebClient MyWebClient = new WebClient();
                Stream strmUpdateXml = MyWebClient.OpenRead(uptradeDocPath);
                 XmlTextReader reader = new XmlTextReader(strmUpdateXml);
                reader.XmlResolver = null;
                //创建一个StringBuilder对象，用来把升级文件列表凑成一个用“，“
                //分割开来的字符串.
                StringBuilder builder = new StringBuilder();
                //用来做一个string[]数组容器的下标变量
                int Order = 0;
                while (reader.Read())
                {
                    if (reader.Name == "UpdateFile")
                    {
                        //如果是第一项，就不添加“，”号了。实际上在XML中从0算，第二项才开始加，
                   //这里是从1算.
                        if (Order == 0)
                        {
                            builder.Append(reader.GetAttribute("FileName"));
                        }
                        //否则先加“，”号，再加文件名
                        else
                        {
                            builder.Append("," + reader.GetAttribute("FileName"));
                        }
                        Order++;
                        //用来计算升级文件列表的文件数量有多少。
                        count++;
                    }
                }
                // Joining the FileName attributes with commas and splitting afterwards gives one
                // entry per name, e.g. a.dll and b.exe become "a.dll,b.exe" and then {"a.dll",
                // "b.exe"}; a name that itself contains a comma would split into two entries.
                fileNames = builder.ToString().Split(',');
                reader.Close();
                strmUpdateXml.Close();
            }
            catch (WebException webex)
            {
                // UpdaterClose only requests exit, so control returns to UpdaterStart, which then
                // checks fileNames.
                MeBox(webex.Message);
                //读不到文件列表时关闭更新器
                UpdaterClose();
            }
        }

        /// <summary>
        /// 循环遍历文件，进行下载
        /// </summary>
        /// <param name="index">要下载的文件的下标，用来循环遍历列表.</param>
        void DownloadFile(int index)
        {
            // Replacing backslashes with slashes before Path.GetFileName drops any folder part, so
            // "bin\a.dll" is saved flat as a.dll in AutoUpdater and later in the startup folder;
            // fileName stays set for the completion handler, which moves that file once
            // DownloadFileAsync finishes in the background.
            try
            {
                // Incrementing before the download starts makes num the index of the next file by
                // the time the completion handler compares it with fileNames.Length.
                num++;
                //只取文件名，使文件留在AutoUpdater文件夹和程序目录内
                fileName = Path.GetFileName(fileNames[index].Replace('\\', '/'));
                //使用指定的 URI 异步将指定的本地文件下载到指定地址*在当前目录下有个AutoUpdater文件夹用于存放下载。
                downWebClient.DownloadFileAsync(new Uri(dirPath + "AutoUpdater/" + fileName), Application.StartupPath + "\\AutoUpdater\\" + fileName);
            }
            catch (WebException webex)
            {
                MeBox(webex.Message);
            }
        }

        /// <summary>
        /// 根据容量大小返回字符串值.
        /// </summary>
        /// <param name="byteSize"></param>
        /// <returns></returns>
        static string ConvertSize(long byteSize)
        {
            // Picks the largest unit whose value exceeds 1, e.g. 1536 bytes gives "1.50KB" and
            // 3145728 gives "3.00MB", while exactly 1024 is not greater than 1 KB and stays
            // "1024B".
            string strSize = "";
            float floatSize = byteSize;
            //KB单位
            if (floatSize / (1024) > 1)
            {
                if (floatSize / (1024) / (1024) > 1)//MB单位
                {
                    strSize = (floatSize / (1024) / (1024)).ToString("##0.00", CultureInfo.InvariantCulture) + "MB";
                }
                else
                {
                    strSize = (floatSize / (1024)).ToString("##0.00", CultureInfo.InvariantCulture) + "KB";
                }
            }//B单位
            else
            {
                strSize = floatSize.ToString(CultureInfo.InvariantCulture) + "B";
            }
            return strSize;
        }

        /// <summary>
        /// 提示信息的处理（当前不显示）
        /// </summary>
        /// <param name="txt">要显示的提示文字</param>
        static void MeBox(string txt)
        {
        }

        /// <summary>
        /// 用来关闭更新器
        /// </summary>
        static void UpdaterClose()
        {
            //启动主程序
            try
            {
                // Always starts weizhangchaxun.exe from the startup folder, whatever procName
                // holds; if that fails, the Win32Exception is caught and the exit still follows.
                Process.Start(Application.StartupPath + "\\weizhangchaxun.exe");
            }
            catch (Win32Exception winex)
            {
                MeBox(winex.Message);
            }
            //强迫关闭当前更新器的所有程序
            Application.Exit();
        }


        /// <summary>
        /// Returns the value attribute of the add element whose key equals appKey in the XML file
        /// at path, or "" when no such element exists or the file is not well-formed XML. The
        /// leading // in the second query searches the whole document, not just appSettings, so an
        /// add element elsewhere with the same key can also match.
        /// </summary>
        internal static string GetConfigValue(string path, string appKey)
        {
            XmlDocument configDoc = new XmlDocument();
            XmlNode appNode;
            XmlElement addElem = null;
            try
            {
                configDoc.Load(path);
                appNode = configDoc.SelectSingleNode("//appSettings");
                addElem = (XmlElement)appNode.SelectSingleNode("//add[@key=\"" + appKey + "\"]");
            }
            catch (XmlException XmlEx)
            {
                MeBox(XmlEx.Message);
            }
            if (addElem != null)
            {
                return addElem.GetAttribute("value");
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// 通过FTP得到最后更新文件的时间，格式类似"2009-8-1-15:23:50"
        /// </summary>
        /// <returns></returns>
        static string GetTheLastUpdateTime(string Dir)
        {
            //定义更新时间
            string upDate = "";
            //定义程序更新包的路径
            string checkUrl = Dir + "AutoUpdater/AutoUpdater.xml";
            // On success the server time is also saved locally as NewVesionDate, the value copied
            // into CurrentVesionDate once every listed file is installed; after a WebException
            // nothing is saved and "" is returned.
            try
            {   //创建一个WebClient 的实例 
                WebClient MyWebClient = new WebClient();
                Stream strmUpdateXml = MyWebClient.OpenRead(checkUrl);
                XmlTextReader xReader = new XmlTextReader(strmUpdateXml);
                xReader.XmlResolver = null;
                while (xReader.Read())
                {
                    //查找到更新时间的节点，并获取他的值
                    if (xReader.Name == "UpdateTime")
                    {
                        // Only the first UpdateTime element is read.
                        upDate = xReader.GetAttribute("Date");
                        break;
                    }
                }
                xReader.Close();
                strmUpdateXml.Close();
                //顺便更新本地配置文件的对应的值
                SetConfigValue("conf.xml", "NewVesionDate", upDate);
            }
            catch (WebException webex)
            {
                MeBox(webex.Message);
            }
            return upDate;
        }

        /// <summary>
        /// 用来设置本地配置文件的，格式类似"2009-8-1-15:23:50"
        /// </summary>
        /// <param name="path">要更新的本地文件路径</param>
        /// <param name="appKey">要更新的节点</param>
        /// <param name="appValue">要更新的节点对应的值</param>
        internal static void SetConfigValue(string path, string appKey, string appValue)
        {
            XmlDocument configDoc = new XmlDocument();
            try
            {
                configDoc.Load(path);
                XmlNode appNode = configDoc.SelectSingleNode("//appSettings");
                XmlElement addElem = (XmlElement)appNode.SelectSingleNode("//add[@key=\"" + appKey + "\"]");
                // A key that is not present yet is appended as a new add element under appSettings
                // instead of failing, and the whole document is then saved back to path.
                if (addElem != null)
                {
                    addElem.SetAttribute("value", appValue);
                }
                else
                {
                    XmlElement newElem = configDoc.CreateElement("add");
                    newElem.SetAttribute("key", appKey);
                    newElem.SetAttribute("value", appValue);
                    appNode.AppendChild(newElem);
                }
                //保存修改后的文件
                configDoc.Save(path);
            }
            catch (XmlException XmlEx)
            {
                MeBox(XmlEx.Message);
            }
        }


        #region 别的功能
   
        //下载进度改变的方法
        static void downWebClient_DownloadProgressChanged(object sender,DownloadProgressChangedEventArgs e)
        {
        }       

        #endregion
    }
}
