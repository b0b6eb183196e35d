/*
 * Wraps HttpWebRequest for fetching text and downloading files. Async requests run on a
 * thread-pool thread and read the whole body as UTF-8. The result is then posted to the given
 * control's UI thread, which receives the param object and the text. Sync and async calls share
 * GetResponseText, which logs any failure and returns null. Downloads stream to disk while
 * reporting a percentage.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TellaDex
{
    public class HttpRequest
    {
        public delegate void OnGetResult(object objParam, string result);
        public delegate void OnDownload(int iValue);

        public class AsyncHttpParam
        {
            public string method = "GET";
            public string url = "";
            public Control control = null;
            public OnGetResult onGetResult = null;
        }

        /// <summary>
        /// 异步请求：在后台线程发送请求，结果交给 control 的线程
        /// </summary>
        public static void AsyncHttpWebRequest(AsyncHttpParam param)
        {
            // Returns at once; the pool thread later reads the control and onGetResult fields, so
            // they must be set before this call.
            ThreadPool.QueueUserWorkItem(new WaitCallback(AsyncHttpThread), param);
        }

        private static void AsyncHttpThread(object objParam)
        {
            AsyncHttpParam param = (AsyncHttpParam)objParam;
            string result = GetResponseText(param.method, param.url);
            try
            {
                // BeginInvoke queues the callback on the control's thread without waiting. A null
                // result is still delivered, and failures such as a null control or a control with
                // no handle are logged rather than thrown on the pool thread.
                param.control.BeginInvoke(param.onGetResult, new object[] { param, result });
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, null);
            }
        }

        /// <summary>
        /// 同步请求：返回内容，失败返回null
        /// </summary>
        public static string SyncHttpRequest(string url)
        {
            return GetResponseText("GET", url);
        }

        private static string GetResponseText(string method, string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, url);
                // Null covers every failure, including non-success status codes, which GetResponse
                // raises as WebException.
                return null;
            }
        }

        /// <summary>
        /// 下载文件到 path，onDownload 收到下载进度（0到100）
        /// </summary>
        public static bool DownloadFile(string url, string path, OnDownload onDownload)
        {
            try
            {
                Directory.CreateDirectory(Config.getPathName(path));
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                using (WebResponse response = request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream fs = new FileStream(path, FileMode.Create))
                {
                    long lTotal = response.ContentLength;
                    long lRead = 0;
                    byte[] buffer = new byte[8192];
                    int iLen;
                    onDownload(0);
                    while ((iLen = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, iLen);
                        lRead += iLen;
                        // ContentLength is -1 when the server omits it, so no in-loop progress is
                        // sent then. The lRead < lTotal check keeps in-loop values below 100; for
                        // example, 4096 of 10000 bytes gives 40.
                        if (lTotal > 0 && lRead < lTotal)
                        {
                            onDownload((int)(lRead * 100 / lTotal));
                        }
                    }
                }
                // This runs after the using blocks have closed the file, so 100 is reported only
                // once the data is fully written.
                onDownload(100);
                return true;
            }
            catch (Exception e)
            {
                FormMain.logger.AddErr(e, url);
                return false;
            }
        }
    }
}
