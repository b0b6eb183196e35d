/*
 * Checks a remote update list against the local one, shows the files whose version is newer,
 * downloads each one to a ".bak" file beside its target on a background thread, and then ends the
 * main program, swaps the files in and saves the local list. The constructor loads the UI strings
 * and the config, and the Load handler fetches the list either asynchronously or synchronously
 * before RefreshUpdateResult fills the ListView. btnNext_Click starts UpdateThread, which reports
 * progress through sendMessage. sendMessage marshals onto the UI thread, where handleMessage
 * updates the rows and calls downloadOK or downloadFail. m_UpdateList, m_iCurPos, bActive and
 * thread are shared by the UI and worker threads, and hashTable must be filled before any control
 * text is read from it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Net;
using System.Windows.Forms;

namespace TellaDex
{
    public partial class FormMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Shared by every method here and started once in the constructor; errors are logged
        /// through AddErr rather than shown.
        /// </summary>
        public static Logger logger = new Logger();
        /// <summary>
        /// Selects which block of GetResStr fills hashTable; any value other than "en-US" or
        /// "zh-Hant" falls through to the Simplified Chinese strings.
        /// </summary>
        public static String str_lang = "zh-Hans";

        /// <summary>
        /// Matches handleMessage's signature so BeginInvoke can queue it onto the UI thread.
        /// </summary>
        private delegate void InvokeMessage(T_MSG msg, object wParam, object lParam);
        /// <summary>
        /// Messages posted from the download thread; only MSG_UPDATE_STEP uses wParam and lParam.
        /// </summary>
        public enum T_MSG
        {
            MSG_UPDATE_OK,
            MSG_UPDATE_FAIL,
            MSG_UPDATE_STEP,
        }

        /// <summary>
        /// Rebuilt by each fetch of the remote list; its indices are the ListView row indices and
        /// the positions sent in MSG_UPDATE_STEP, so its order must not change during a download.
        /// </summary>
        public List<UpdateNode> m_UpdateList;
        /// <summary>
        /// Can be called from any thread: BeginInvoke queues handleMessage on the form's thread and
        /// returns without waiting, and any exception it throws, for instance once the form's
        /// handle is gone, is discarded so the message is silently dropped.
        /// </summary>
        public void sendMessage(T_MSG msg, object wParam, object lParam)
        {
            try
            {
                InvokeMessage d = new InvokeMessage(handleMessage);
                this.BeginInvoke(d, new object[] {msg, wParam, lParam});
            }
            catch
            {
            }
        }
        private void handleMessage(T_MSG msg, object wParam, object lParam)
        {
            switch(msg)
            {
                case T_MSG.MSG_UPDATE_STEP:
                    // wParam is the row index and lParam the percent, both boxed ints from
                    // onDownload; the casts throw for any other type.
                    int iPos = (int)wParam;
                    int iValue = (int)lParam;
                    // Guards against a position beyond the rows, so a late message for a missing
                    // row is ignored.
                    if (iPos < ListviewUpdate.Items.Count)
                    {
                        ListviewUpdate.Items[iPos].SubItems[2].Text = iValue + "%";
                        ListviewUpdate.Select(); 
                        ListviewUpdate.Items[iPos].Selected = true;
                        ListviewUpdate.Items[iPos].EnsureVisible();

                        // The progress bar counts finished files: when row 2 reaches 100 the bar
                        // becomes 3, against a Maximum equal to the list count.
                        if (iValue >= 100)
                        {
                            pbDownFile.Value = iPos + 1;
                        }
                    }
                    break;
                case T_MSG.MSG_UPDATE_OK:
                    downloadOK();
                    break;
                case T_MSG.MSG_UPDATE_FAIL:
                    downloadFail();
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Maps resource keys to display text; GetResStr uses Add, so filling it a second time
        /// would throw on the duplicate keys.
        /// </summary>
        public System.Collections.Hashtable hashTable = new System.Collections.Hashtable();
        public FormMain()
        {
            //
            // 必需的构造函数
            //
            InitializeComponent();
            // The strings must be loaded before SetResStr and every later lookup reads hashTable.
            GetResStr(str_lang);  //资源初始化
            SetResStr();

            // Turns off the Expect: 100-Continue handshake and raises the per-host connection
            // limit for all later HTTP requests from this process.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 256;
            // Ends with a backslash so file names can be appended directly, as downloadOK and
            // UpdateThread do.
            Config.APP_PATH = Application.StartupPath + "\\";
            Config.loadConfigFile();
            Config.loadUpdateFile();

            logger.Start();
        }
       

        /// <summary>
        /// 异步获取更新列表
        /// </summary>
        private void AsyncGetUpdateList()
        {
            try
            {
                HttpRequest.AsyncHttpParam param = new HttpRequest.AsyncHttpParam();
                param.method = "GET";
                // The result arrives in OnGetResult.
                param.url = Config.webRoot + Config.REMOTE_UPDATE_FILE;
                param.control = this;
                param.onGetResult = new HttpRequest.OnGetResult(OnGetResult);
                HttpRequest.AsyncHttpWebRequest(param);
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
            }
        }
        /// <summary>
        /// Keeps only remote entries whose names resolve inside the application folder and that
        /// either have no local entry or a local Version that compares lower; for example, a local
        /// 2 and a remote 3 add the file, while equal versions skip it.
        /// </summary>
        public void OnGetResult(object objParam, string result)
        {
            try
            {
                // A null body means the request failed; throwing sends control to the catch, which
                // shows the message in lblInfo.
                if (result == null)
                {
                    throw new Exception("连接服务器检查更新失败!");
                }
                List<UpdateNode> remoteUpdateList = Config.parseUpdateFile(result);
                m_UpdateList = new List<UpdateNode>();
                foreach (UpdateNode node in remoteUpdateList)
                {
                    if (!IsInAppPath(node.Name))
                    {
                        continue;
                    }
                    UpdateNode local_node = Config.getLocalUpdateNode(node.Name);
                    if (local_node == null ||
                        local_node.Version.CompareTo(node.Version) < 0)
                    {
                        m_UpdateList.Add(node);
                    }
                }
                RefreshUpdateResult();
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
                lblInfo.Text = e.Message;
            }
        }

        /// <summary>
        /// 同步获取更新列表
        /// </summary>
        private void SyncGetUpdateList()
        {
            try
            {
                // With no webRoot, m_UpdateList stays null, so the RefreshUpdateResult call in
                // FormMain_Load treats it as nothing to update.
                if(Config.webRoot.Length == 0)
                {
                    return;
                }
                // Blocks the UI thread until the response arrives, since this runs inside
                // FormMain_Load.
                string result = HttpRequest.SyncHttpRequest(Config.webRoot + Config.REMOTE_UPDATE_FILE);
                if(result == null)
                {
                    return ;
                }
                List<UpdateNode> remoteUpdateList = Config.parseUpdateFile(result);
                m_UpdateList = new List<UpdateNode>();
                foreach (UpdateNode node in remoteUpdateList)
                {
                    if (!IsInAppPath(node.Name))
                    {
                        continue;
                    }
                    UpdateNode local_node = Config.getLocalUpdateNode(node.Name);
                    if (local_node == null ||
                        local_node.Version.CompareTo(node.Version) < 0)
                    {
                        m_UpdateList.Add(node);
                    }
                }
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
            }
        }
        /// <summary>
        /// Rejects names that would land outside the application folder: with APP_PATH "C:\App\",
        /// "sub\a.dll" gives "C:\App\sub\a.dll" and passes, "..\x.dll" gives "C:\x.dll" and fails,
        /// and an empty name resolves to the folder itself, which the length test rejects. Any path
        /// error counts as outside.
        /// </summary>
        private static bool IsInAppPath(string name)
        {
            try
            {
                string basePath = Path.GetFullPath(Config.APP_PATH.Length > 0 ? Config.APP_PATH : ".");
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    basePath += Path.DirectorySeparatorChar;
                }
                // When APP_PATH is set the combined name is already rooted, so Combine returns it
                // unchanged and GetFullPath only normalises segments such as "..".
                string fullPath = Path.GetFullPath(Path.Combine(basePath, Config.APP_PATH.Length > 0 ? Config.APP_PATH + name : name));
                return fullPath.Length > basePath.Length &&
                    fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private void FormMain_Load(object sender, EventArgs e)
        {
            // A self-start shows the "connecting" page and hides Next until the asynchronous
            // result arrives; otherwise the list is fetched synchronously and the form closes at
            // once if nothing is newer.
            if (Config.bSelfStart)
            {
                lblInfo.Text = hashTable["lblInfo"].ToString();
                panel1.Visible = true;
                panel2.Visible = false;
                btnNext.Visible = false;
                AsyncGetUpdateList();
            }
            else
            {
                SyncGetUpdateList();
                RefreshUpdateResult();
            }
        }

        private void RefreshUpdateResult()
        {
            // Covers both a failed or skipped fetch, where the list is null, and a list with no
            // newer files.
            if (m_UpdateList == null || m_UpdateList.Count == 0)
            {
                if (Config.bSelfStart)
                {
                    lblInfo.Text = hashTable["lblInfo2"].ToString();
                    btnCancel.Text = hashTable["btnCancel2"].ToString();
                }
                else
                {
                    // Outside a self-start there is nothing to show, so the updater closes without
                    // any prompt.
                    Close();
                }
            }
            else
            {
                ListviewUpdate.Items.Clear();
                foreach(UpdateNode node in m_UpdateList)
                {
                    ListViewItem item = new ListViewItem(node.Name);
                    item.SubItems.Add(node.Size);
                    item.SubItems.Add("0%");
                    ListviewUpdate.Items.Add(item);
                }
                pbDownFile.Minimum = 0;
                // Maximum equals the file count so that the iPos + 1 values set in handleMessage
                // end exactly at full.
                pbDownFile.Maximum = m_UpdateList.Count;
                // The count is prefixed to the tip text, for example "3" + " new files, we
                // recommend that you immediately upgrade".
                lblInfo.Text = m_UpdateList.Count + hashTable["str_tip_3"].ToString();
                // This text also acts as the state marker that btnNext_Click compares against.
                btnNext.Text = hashTable["btnNext2"].ToString();
                btnNext.Visible = true;
            }
        }

        /// <summary>
        /// Returns true only once no process of that name remains: after the user answers Yes it
        /// kills them all, waits a second and checks again, asking again if any survive. A No or an
        /// exception returns false.
        /// </summary>
        private bool KillProcess(string processName)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                if (processes.Length == 0)
                {
                    return true;
                }
                if (MessageBox.Show(hashTable["str_tip_1"].ToString(), hashTable["str_tip_2"].ToString(), MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    foreach (Process p in processes)
                    {
                        p.Kill();
                    }
                    Thread.Sleep(1000);
                    return KillProcess(processName);
                }
          
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
            }
            return false;
        }
        private bool StartProcess(string processPath)
        {
            try
            {
                // A failed launch is only logged.
                Process.Start(processPath);  
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
            }
            return false;
        }

        /// <summary>
        /// Runs on the UI thread after every file has been downloaded to name + ".bak". For each
        /// file it replaces the live file with the .bak one and records the new entry, then saves
        /// the local list once.
        /// </summary>
        private void downloadOK()
        {
            try
            {
                lbState.Text = hashTable["lbState2"].ToString(); //"更新文件下载完毕，正在执行更新...";

                // 结束主程序
                if (KillProcess(Config.MAIN_EXE))
                {
                    // 更新主程序
                    foreach (UpdateNode node in m_UpdateList)
                    {
                        string strPath = Config.APP_PATH + node.Name;
                        string strPathTmp = Config.APP_PATH + node.Name + ".bak";
                        // File.Move fails when the destination exists, so the old file is deleted
                        // first.
                        if (File.Exists(strPath))
                        {
                            File.Delete(strPath);
                        }
                        if (File.Exists(strPathTmp))
                        {
                            File.Move(strPathTmp, strPath);
                        }
                        else
                        {
                            // A missing .bak stops the loop, so files before it stay replaced
                            // while the local list is left unsaved.
                            throw new Exception("更新文件:" + node.Name + "失败!");
                        }
                        // 更新本地文件列表
                        UpdateNode local_node = Config.getLocalUpdateNode(node.Name);
                        // Removing the old entry before adding keeps one entry per name in the
                        // local list.
                        if (local_node != null)
                        {
                            Config.localUpdateList.Remove(local_node);
                        }
                        Config.localUpdateList.Add(node);
                    }
                    Config.saveUpdateFile();

                    lbState.Text = hashTable["lblInfo1"].ToString();// "升级完成";
                    btnNext.Visible = false;
                    // This text marks completion; btnCancel_Click checks it to restart the main
                    // program.
                    btnCancel.Text = hashTable["btnCancel1"].ToString();// "完成";
                }
                else
                {
                    throw new Exception("主程序正在运行，更新失败!");
                }
            }
            catch (Exception e)
            {
                lbState.Text = e.Message;
                // The retry text makes btnNext_Click run the whole download again from the first
                // file.
                btnNext.Text = hashTable["btnNext1"].ToString();// "重试(&R)";
                btnNext.Enabled = true;
            }
        }
        private void downloadFail()
        {
            btnNext.Text = hashTable["btnNext1"].ToString();//"重试(&R)";
            btnNext.Enabled = true;
        }
        /// <summary>
        /// Called from the download thread with a percent; m_iCurPos supplies the row being
        /// downloaded.
        /// </summary>
        public void onDownload(int iValue)
        {
            sendMessage(T_MSG.MSG_UPDATE_STEP, m_iCurPos, iValue);
        }

        /// <summary>
        /// Shared between the UI thread and the worker; volatile so each side reads the other's
        /// latest write.
        /// </summary>
        private volatile Thread thread;
        private volatile bool bActive = false;
        private volatile int m_iCurPos = 0;
        /// <summary>
        /// Downloads each listed file to name + ".bak". bActive is checked only between files, so a
        /// cancel set by btnCancel_Click stops the loop at the next file. A failed download throws,
        /// which logs the error and posts MSG_UPDATE_FAIL.
        /// </summary>
        private void UpdateThread()
        {
            try
            {
                for (int i = 0; i < m_UpdateList.Count; i++)
                {
                    if (!bActive)
                    {
                        break;
                    }
                    m_iCurPos = i;
                    UpdateNode node = m_UpdateList[i];
                    string strUrl = Config.webRoot + Config.REMOTE_FILE_PATH;
                    // A node's Url, when present, replaces its Name as the path under
                    // REMOTE_FILE_PATH.
                    if (node.Url.Length > 0)
                    {
                        strUrl += node.Url;
                    }
                    else
                    {
                        strUrl += node.Name;
                    }
                    string strPath = Config.APP_PATH + node.Name + ".bak";
                    if (!HttpRequest.DownloadFile(strUrl, strPath, new HttpRequest.OnDownload(onDownload)))
                    {
                        throw new Exception("下载文件失败:" + strUrl);
                    }
                }
                sendMessage(T_MSG.MSG_UPDATE_OK, null, null);
            }
            catch (Exception e)
            {
                logger.AddErr(e, null);
                sendMessage(T_MSG.MSG_UPDATE_FAIL, null, null);
            }
            finally
            {
                // Cleared on every exit so that btnCancel_Click does not abort a thread that has
                // already finished.
                thread = null;
            }
        }

        private void btnNext_Click(object sender, EventArgs e)
        {
            // Button text drives the steps: the "Update" text switches to the second panel, and
            // "Next" or "Retry" starts a download.
            if (btnNext.Text == hashTable["btnNext2"].ToString())
            {
                panel1.Visible = false;
                panel2.Visible = true;
                btnNext.Text = hashTable["btnNext"].ToString();
                return;
            }
            if (btnNext.Text == hashTable["btnNext"].ToString() || btnNext.Text == hashTable["btnNext1"].ToString())
            {
                lbState.Text = hashTable["lbState1"].ToString(); //"正在下载更新文件，请稍候...";
                btnNext.Enabled = false;
                // Set before the thread starts so the loop's first check passes.
                bActive = true;

                // 开始下载
                thread = new Thread(new ThreadStart(UpdateThread));
                // A background thread does not keep the process alive after the form closes.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Clearing bActive first stops the loop between files, and Abort ends any transfer in
            // progress.
            bActive = false;

            if (thread != null)
            {
                thread.Abort();
                thread = null;
            }

            Close();
            // Close does not end this method, so the main program is launched only when the button
            // shows the completion text set by downloadOK.
            if (btnCancel.Text == hashTable["btnCancel1"].ToString()) 
            {
                StartProcess(Config.APP_PATH + Config.MAIN_EXE + ".EXE");
            }
        }
        /// <summary>
        /// Each language block fills the same keys; the caller in the constructor runs it once.
        /// </summary>
        public void GetResStr(string str_lang)
        {
            if ("en-US" == str_lang)
            {
                hashTable.Add("lblInfo", "Connecting the server to check for updates...");
                hashTable.Add("lblInfo1", "Update Complete");
                hashTable.Add("lblInfo2", "Your version is the latest, no need to upgrade");
            hashTable.Add("FormMain", "Automatic updates");

            hashTable.Add("btnNext", "Next(&N)>");
            hashTable.Add("btnNext1", "Retry(&R)");
            hashTable.Add("btnNext2", "Update(&N)>");

            hashTable.Add("btnCancel", "Cancel(&C)");
            hashTable.Add("btnCancel1", "Complete");
            hashTable.Add("btnCancel2", "Exit");

            // Column headers are separated by semicolons and split by SetResStr in column order.
            hashTable.Add("ListviewUpdate", "File Name;Size;Percent");
            hashTable.Add("lbState", "Click Next to begin the update file");
            hashTable.Add("lbState1", "Downloading the update file, please wait...");
            hashTable.Add("lbState2", "Update the file download, update is performed...");

            hashTable.Add("str_tip_1", "Detection to the main program is running, whether the immediate end");
            hashTable.Add("str_tip_2", "Tip");
            // The leading space separates this text from the count that RefreshUpdateResult puts
            // in front of it.
            hashTable.Add("str_tip_3", " new files, we recommend that you immediately upgrade");
            }
            else if ("zh-Hant" == str_lang)
            {
                hashTable.Add("lblInfo", "正在連接服務器檢查更新...");
                hashTable.Add("lblInfo1", "升級完成");
                hashTable.Add("lblInfo2", "您的版本已經是最新,暫時不需要升級");
            hashTable.Add("FormMain", "自動更新");

            hashTable.Add("btnNext", "下一步(&N)>");
            hashTable.Add("btnNext1", "重試(&R)");
            hashTable.Add("btnNext2", "更新(&N)>");

            hashTable.Add("btnCancel", "取消(&C)");
            hashTable.Add("btnCancel1", "完成");
            hashTable.Add("btnCancel2", "退出");

            hashTable.Add("ListviewUpdate", "文件名;大小;進度");
            hashTable.Add("lbState", "點擊 下一步 開始更新文件");
            hashTable.Add("lbState1", "正在下载更新文件，请稍候...");
            hashTable.Add("lbState2", "更新文件下载完毕，正在执行更新...");

            hashTable.Add("str_tip_1", "检测到主程序正在运行，是否立即结束");
            hashTable.Add("str_tip_2", "提示");
            hashTable.Add("str_tip_3", "个新文件，建议您立即升级");
            }
            else
            {
                //默认简体中文
                hashTable.Add("lblInfo", "正在连接服务器检查更新...");
                hashTable.Add("lblInfo1", "升级完成");
                hashTable.Add("lblInfo2", "您的版本已经是最新,暂时不需要升级");
            hashTable.Add("FormMain", "自动更新");

            hashTable.Add("btnNext", "下一步(&N)>");
            hashTable.Add("btnNext1", "重试(&R)");
            hashTable.Add("btnNext2", "更新(&N)>");

            hashTable.Add("btnCancel", "取消(&C)");
            hashTable.Add("btnCancel1", "完成");
            hashTable.Add("btnCancel2", "退出");

            hashTable.Add("ListviewUpdate", "文件名;大小;进度");
            hashTable.Add("lbState", "点击 下一步 开始更新文件");
            hashTable.Add("lbState1", "正在下载更新文件，请稍候...");
            hashTable.Add("lbState2", "更新文件下载完毕，正在执行更新...");

            hashTable.Add("str_tip_1", "检测到主程序正在运行，是否立即结束");
            hashTable.Add("str_tip_2", "提示");
            hashTable.Add("str_tip_3", "个新文件，建议您立即升级");
            }
        }

        /// <summary>
        /// Pushes the loaded strings onto the controls; the ListView must have no more columns than
        /// the three headers, or the array index throws.
        /// </summary>
        public void SetResStr() 
        {
            

            this.Text = hashTable["FormMain"].ToString() ;
            lblInfo.Text = hashTable["lblInfo"].ToString();
            btnNext.Text = hashTable["btnNext"].ToString();

            btnCancel.Text = hashTable["btnCancel"].ToString();
            lbState.Text = hashTable["lbState"].ToString();
            string strListview = hashTable["ListviewUpdate"].ToString();
            string[] arrListview = strListview.Split(';');
            for(int i = 0; i< ListviewUpdate.Columns.Count;i++)
            {
                ListviewUpdate.Columns[i].Text = arrListview[i]; 

            }
            

        }
    }
}
