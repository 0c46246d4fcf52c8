/*
 * Polls a news URL on a Windows Forms timer, requests it asynchronously and records the newest
 * announcement in the application settings. Start restarts the timer and can run a check at once;
 * each tick calls CheckNow, which begins the request and registers a 20-second thread-pool wait
 * that aborts it on timeout. RespCallback reads the first newsinfo tag's url, newsid and title
 * attributes and, when the id is newer than the stored lastNewsId, saves it and sets showInfo,
 * infoURL and infoURLTitle. All three methods lock on the instance, and each catches its own
 * exceptions, so a missing or malformed tag leaves the settings unchanged.
 */
namespace Dranelix {
using System;
using System.Net;
using System.Text;
using System.IO;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

	/// <summary>
	/// NewsChecker periodically checks for news about Dranelix.
	/// </summary>
	public class NewsChecker {
        /// <summary>
        /// Shared instance, created once by the static field initializer below.
        /// </summary>
        public static NewsChecker Checker {
            get { return newsChecker; }
        }
        protected static NewsChecker newsChecker = new NewsChecker();

        /// <summary>
        /// A Windows Forms timer raises Tick through the message loop, so ticks only arrive while a
        /// message pump runs on the thread that owns it.
        /// </summary>
        protected System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public NewsChecker() {
            timer.Tick += new EventHandler(timer_Tick);
        }

        /// <summary>
        /// Stopping before setting the interval restarts the full countdown on every call; interval
        /// is in milliseconds, and a value of zero or less makes the Interval setter throw after
        /// the timer has already been stopped.
        /// </summary>
        public void Start(int interval, bool runNow) {
            lock (this) {
                timer.Stop();
                timer.Interval = interval;
                timer.Start();
                if (runNow)
                    CheckNow();
            }
        }

        private void timer_Tick(object sender, EventArgs e) {
            CheckNow();
        }

        protected void CheckNow() {
            lock (this) {
                try {
                    // An invalid URL throws here and is swallowed by the catch below, so that
                    // check does nothing.
                    Uri uri = new Uri(Helpers.GetString("News_URL"));
                    HttpWebRequest req = WebRequest.Create(uri) as HttpWebRequest;
                    // BeginGetResponse returns at once; the request is passed as state so
                    // RespCallback can end it.
                    IAsyncResult ar = req.BeginGetResponse(new AsyncCallback(RespCallback), req);
                    // The wait fires only once: when the response completes, timedOut is false and
                    // nothing happens; after 20000 ms it is true and the request is aborted, which
                    // makes EndGetResponse in RespCallback throw.
                    ThreadPool.RegisterWaitForSingleObject(ar.AsyncWaitHandle, new WaitOrTimerCallback(RespTimeoutCallback),
                                                           req, 20000/*msec*/, true);
                } catch (Exception) {
                }
            }
        }

        protected void RespTimeoutCallback(object state, bool timedOut) {
            lock (this) {
                try {
                    if (timedOut) {
                        HttpWebRequest req = state as HttpWebRequest;
                        if (req != null)
                            req.Abort();
                    }
                } catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the response arrives or the request has been aborted.
        /// </summary>
        protected void RespCallback(IAsyncResult ar) {
            lock (this) {
                HttpWebResponse resp = null;
                StreamReader reader = null;

                try {
                    HttpWebRequest req = ar.AsyncState as HttpWebRequest;
                    resp = req.EndGetResponse(ar) as HttpWebResponse;
                    Encoding enc = null;
                    try {
                        // The charset of the Content-Type header; without a usable one the
                        // fallback charset is used.
                        enc = Encoding.GetEncoding(resp.CharacterSet);
                    } catch {
                        enc = Encoding.GetEncoding("ISO-8859-1");
                    }
                    reader = new StreamReader(resp.GetResponseStream(), enc);
                    string str = reader.ReadToEnd();

                    HTMLModifications mods = new HTMLModifications(str);
                    // Only the first newsinfo tag, searched from offset 0, is used.
                    TextRange openRange = mods.FindStartTag("newsinfo", 0);
                    if (!openRange.Valid)
                        throw new ApplicationException("<newsinfo> tag missing!");
                    string attribs = null;
                    if (!mods.AnalyzeTag(openRange, out string ignore, out attribs))
                        throw new ApplicationException("<newsinfo> tag corrupt!");

                    Hashtable attribTable = null;
                    mods.SplitAttribs(attribs, out attribTable);
                    if (attribTable == null)
                        throw new ApplicationException("<newsinfo> tag misses all required attributes!");
                    string url = attribTable["url"] as string;
                    string newsId = attribTable["newsid"] as string;
                    string title = attribTable["title"] as string;
                    if (url == null || newsId == null || title == null)
                        throw new ApplicationException("<newsinfo> tag misses one or more required attributes!");
                    url = url.Trim();
                    newsId = newsId.Trim();
                    title = title.Trim();
                    // newsId is not checked for emptiness here; an empty value fails the parse
                    // below instead.
                    if (url.Length == 0 || title.Length == 0)
                        throw new ApplicationException("<newsinfo> tag misses one or more required attributes!");

                    long id = long.MinValue;
                    try {
                        id = long.Parse(newsId);
                    } catch {
                        throw new ApplicationException("newsid attribute is invalid!");
                    }

                    // With no stored value lastId stays long.MinValue, so any id counts as new; a
                    // non-numeric stored value throws and is swallowed, so no news is recorded
                    // while it stays.
                    string lastIdStr = AppSettings.Settings["lastNewsId"];
                    long lastId = long.MinValue;
                    if (lastIdStr != null)
                        lastId = long.Parse(lastIdStr);
                    // Example: stored 41 and received 42 saves 42 and raises showInfo; receiving
                    // 42 again fails 42 > 42 and changes nothing. An id of long.MaxValue is stored
                    // as long.MinValue, so any later id, MaxValue included, counts as new again.
                    if ((id > lastId) || (lastId == long.MaxValue)) {
                        if (id == long.MaxValue)
                            lastId = long.MinValue;
                        else
                            lastId = id;
                        AppSettings.Settings["lastNewsId"] = lastId.ToString();
                        AppSettings.Settings["showInfo"] = "true";
                        AppSettings.Settings["infoURL"] = url;
                        AppSettings.Settings["infoURLTitle"] = title;
                    }
                } catch (Exception) {
                }
                // Runs after the catch whether parsing succeeded or not, closing the reader before
                // the response it reads from.
                try {
                    if (reader != null)
                        reader.Close();
                    if (resp != null)
                        resp.Close();
                } catch {
                }
            } // lock
        }
    }
}
