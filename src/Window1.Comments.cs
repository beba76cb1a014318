/*
 * Shows incoming status messages as outlined text with the poster's icon, scrolling right to left
 * across a captionless, topmost window on one monitor. The constructor loads the XML settings,
 * builds the tray icon, sets the flow area and decrypts the password, then starts a background
 * reader thread running addMessage. That thread POSTs to a streaming endpoint, reads one JSON
 * object per line, and hands each status line through a BackgroundWorker and the UI Dispatcher to
 * AddFlowingMessage. AddFlowingMessage cleans the text, builds a Canvas, picks a row with
 * GetNewMessageTop and isCollided, and animates Canvas.Left. The UI and reader threads share
 * threadClosing, appSettings and Password; the counters and row state are used on the UI thread.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Threading;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text.RegularExpressions;

using OutlineText;

namespace elvaza
{
    /// <summary>
    /// Interaction logic for Window1.xaml
    /// </summary>
    public partial class Window1 : Window
    {

        /// <summary>
        /// Special z-order handles passed as hWndInsertAfter to SetWindowPos; the constructor
        /// passes HWND_TOPMOST so the window stays above non-topmost windows.
        /// </summary>
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        static readonly IntPtr HWND_NOTOPMOST = new IntPtr(-2);
        static readonly IntPtr HWND_TOP = new IntPtr(0);
        static readonly IntPtr HWND_BOTTOM = new IntPtr(1);

        /// <summary>
        /// Taken from Window2 so both windows pass the same values to aesEncrypt.decrypt; the
        /// constructor uses them to turn appSettings.passWord into Password.
        /// </summary>
        static readonly string ivCode16 = Window2.ivCode16;
        static readonly string code8 = Window2.code8;
        static readonly string salt8 = Window2.salt8;
        /// <summary>
        /// Resolved against the application base directory by both saveSetting and loadSetting.
        /// </summary>
        static readonly string fileName = "setting.txt";
        /// <summary>
        /// Default endpoint for addMessage; it is replaced by appSettings.otherStreamURL when
        /// isOtherStreamMode is set.
        /// </summary>
        static readonly string StreamApi = "https://stream.twitter.com/1/statuses/filter.json";
        /// <summary>
        /// {0} is the list owner and {1} the list name; EnumerateListMemberID appends a cursor
        /// query after formatting these two.
        /// </summary>
        static readonly string ListMembersApiFormat = "https://api.twitter.com/1/{0}/{1}/members.xml";
        /// <summary>
        /// Used as a regex fragment inside a case-insensitive group and not anchored, so any screen
        /// name containing it matches, e.g. "Sample_User2"; matches get a dark red outline.
        /// </summary>
        static readonly string SpecialUsers = "sample_user";
        /// <summary>
        /// Milliseconds the reader thread sleeps after dispatching each status, which spaces out
        /// the moments when comments start.
        /// </summary>
        static readonly int CommentWait = 20;
        /// <summary>
        /// Cap on how many member IDs EnumerateListMemberID yields across all pages.
        /// </summary>
        static readonly int MaximumUsers = 400;

        /// <summary>
        /// Used only for the random fallback row in GetNewMessageTop.
        /// </summary>
        Random rnd;
        Thread thr;
        /// <summary>
        /// Volatile because Window1_Closing sets it on the UI thread, while the reader thread polls
        /// it in addMessage.
        /// </summary>
        volatile bool threadClosing;
        ImageCache imageCache = null;

        #region WinAPI declaration

        /// <summary>
        /// Win32 SetWindowPos flag bits, combined with bitwise OR.
        /// </summary>
        private enum SWP : int
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            NOREDRAW = 0x0008,
            NOACTIVATE = 0x0010,
            FRAMECHANGED = 0x0020,
            SHOWWINDOW = 0x0040,
            HIDEWINDOW = 0x0080,
            NOCOPYBITS = 0x0100,
            NOOWNERZORDER = 0x0200,
            NOSENDCHANGING = 0x0400,
        }

        /// <summary>
        /// Win32 GetWindowLong/SetWindowLong indexes; STYLE selects the window style word.
        /// </summary>
        private enum GWL : int
        {
            WINDPROC = -4,
            HINSTANCE = -6,
            HWNDPARENT = -8,
            STYLE = -16,
            EXSTYLE = -20,
            USERDATA = -21,
            ID = -12,
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int width, int height, SWP flags);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowLong(IntPtr hWnd, GWL index);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint SetWindowLong(IntPtr hWnd, GWL index, uint unValue);

        #endregion

        /// <summary>
        /// Title-bar style bit that the constructor clears so the window is drawn without a
        /// caption.
        /// </summary>
        uint WS_CAPTION = 0x00C00000;

        System.Windows.Forms.NotifyIcon trayIcon;
        ContextMenuStrip trayMenu;
        System.Windows.Forms.ToolStripMenuItem trayMenuExit;
        System.Windows.Forms.ToolStripMenuItem trayMenuSetting;
        System.Windows.Forms.ToolStripMenuItem trayMenuFocus;

        /// <summary>
        /// Defaults stay in effect if loadSetting finds no file or fails to deserialize it.
        /// </summary>
        Settings appSettings = new Settings();

        /// <summary>
        /// Area where comments flow, in MainCanvas coordinates: the full monitor size, or the
        /// configured resize area when that area is valid.
        /// </summary>
        System.Windows.Rect rectangleClip;
        /// <summary>
        /// Live comment count, raised when a comment's animation is set up and lowered when its
        /// canvas unloads; AddFlowingMessage drops new statuses once it exceeds maxComments + 10.
        /// </summary>
        int commentCount;

        /// <summary>
        /// Row picked last and when it was picked; the first pass of GetNewMessageTop skips that
        /// row for one second so consecutive comments spread out. -1 means no row yet.
        /// </summary>
        double beforeCol = -1;
        DateTime beforeTime = DateTime.Now;

        internal Window1(int monitor)
        {
            this.monitor = monitor;
            InitializeComponent();
            // EnsureHandle creates the HWND before the window is shown, so its style can be
            // changed before first display.
            IntPtr hWnd = new WindowInteropHelper(this).EnsureHandle();
            uint nStyle = GetWindowLong(hWnd, GWL.STYLE);
            nStyle &= ~WS_CAPTION;
            SetWindowLong(hWnd, GWL.STYLE, nStyle);
            // FRAMECHANGED makes the cleared caption bit take effect, and NOMOVE|NOSIZE keep the
            // current position and size while the window is made topmost.
            SetWindowPos(hWnd, HWND_TOPMOST, 0, 0, 0, 0, SWP.NOMOVE | SWP.NOSIZE | SWP.FRAMECHANGED);

            // Must run before anything below reads appSettings: title, cache expiry, flow area and
            // password all come from it.
            loadSetting();
            // The tray resource is a WinForms icon; saving it to a stream and rewinding to
            // position 0 lets BitmapFrame read it as a WPF image source for the window icon.
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            elvaza.Properties.Resources.n2witter.Save(ms);
            ms.Position = 0;
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(ms);

            buildTrayIcon();

            // Title suffix shows the source: owner/list in list mode, a fixed tag in other-stream
            // mode, else the tracked keywords.
            if (appSettings.isListMode)
            {
                Title = Title + " @" + appSettings.listUserName + "/" + appSettings.listName;
            }
            else if (appSettings.isOtherStreamMode)
            {
                Title = Title + " other stream";
            }
            else
            {
                Title = Title + " " + appSettings.hashTags;
            }

            unchecked
            {
                imageCache = new ImageCache();
                imageCache.cacheExpires = appSettings.expireCacheMinutes;
                rnd = new Random(System.Environment.TickCount);
            }

            // Indexes the monitor list directly, so a monitor number beyond the connected screens
            // throws here.
            Screen sc = Screen.AllScreens[monitor];
            rectangleClip.X = 0;
            rectangleClip.Y = 0;
            rectangleClip.Width = sc.Bounds.Width;
            rectangleClip.Height = sc.Bounds.Height;
            // The resize area is used only if its top-left is non-negative and both sides exceed
            // 10 px; e.g. X1=100, X2=105 gives width 5, so the full screen stays in use and
            // MainCanvas gets no clip.
            if (appSettings.isResizeMode == true &&
                appSettings.resizeAreaX1 > -1 && appSettings.resizeAreaY1 > -1 &&
                (appSettings.resizeAreaX2 - appSettings.resizeAreaX1) > 10 &&
                (appSettings.resizeAreaY2 - appSettings.resizeAreaY1) > 10)
            {
                rectangleClip.X = appSettings.resizeAreaX1;
                rectangleClip.Y = appSettings.resizeAreaY1;
                rectangleClip.Width = appSettings.resizeAreaX2 - appSettings.resizeAreaX1;
                rectangleClip.Height = appSettings.resizeAreaY2 - appSettings.resizeAreaY1;
                MainCanvas.Clip = new RectangleGeometry(rectangleClip);
            }

            aesEncrypt ae = new aesEncrypt();
            // Password holds the plain value used for Basic authentication in addMessage and for
            // the list member lookup.
            Password = ae.decrypt(appSettings.passWord, ivCode16, code8, salt8);

            // Registered before the reader thread starts, so exceptions that escape addMessage on
            // that thread reach ShowErrorMessage.
            System.Threading.Thread.GetDomain().UnhandledException += new UnhandledExceptionEventHandler(Application_UnhandledException);
            thr = new Thread(new ThreadStart(addMessage));
            // A background thread does not keep the process running once the windows have closed.
            thr.IsBackground = true;
            thr.Start();
        }

        /// <summary>
        /// Builds a tray menu with Focus, Setting and Exit entries; a left click on the tray icon
        /// is handled separately in trayIcon_MouseClick.
        /// </summary>
        void buildTrayIcon()
        {
            trayMenu = new ContextMenuStrip();
            trayMenuFocus = new System.Windows.Forms.ToolStripMenuItem
            {
                Text = "Focus",
            };
            trayMenuFocus.Click += new System.EventHandler(this.trayMenuFocus_Click);
            trayMenuSetting = new System.Windows.Forms.ToolStripMenuItem
            {
                Text = "Setting",
            };
            trayMenuSetting.Click += new System.EventHandler(this.trayMenuSetting_Click);
            trayMenuExit = new System.Windows.Forms.ToolStripMenuItem
            {
                Text = "Exit",
            };
            trayMenuExit.Click += new System.EventHandler(this.trayMenuExit_Click);
            trayMenu.Items.Add(trayMenuFocus);
            trayMenu.Items.Add(trayMenuSetting);
            trayMenu.Items.Add(trayMenuExit);
            trayIcon = new System.Windows.Forms.NotifyIcon
            {
                ContextMenuStrip = trayMenu,
                Icon = elvaza.Properties.Resources.n2witter,
                Visible = true
            };
            trayIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.trayIcon_MouseClick);
        }

        /// <summary>
        /// A left click toggles MainCanvas visibility and swaps the tray icon to match; hiding only
        /// stops drawing, because the reader thread keeps adding comments.
        /// </summary>
        void trayIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                if (MainCanvas.Visibility == System.Windows.Visibility.Visible)
                {
                    MainCanvas.Visibility = System.Windows.Visibility.Hidden;
                    trayIcon.Icon = elvaza.Properties.Resources.n2witter_disable;
                }
                else
                {
                    MainCanvas.Visibility = System.Windows.Visibility.Visible;
                    trayIcon.Icon = elvaza.Properties.Resources.n2witter;
                    this.Focus();
                }
            }

        }

        void trayMenuFocus_Click(object sender, EventArgs e)
        {
            this.Focus();
        }

        void trayMenuSetting_Click(object sender, EventArgs e)
        {
            openSettingWindow();
        }

        void trayMenuExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Passes the monitor and the decrypted password to a new settings window, then closes this
        /// one, which runs Window1_Closing and stops the reader loop.
        /// </summary>
        void openSettingWindow()
        {
            new Window2 {
                monitor = this.monitor,
                Password = this.Password }.Show();
            this.Close();
        }

        private void Window1_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Hides the tray icon so it does not linger in the notification area, and sets
        /// threadClosing so the reader loop and AddFlowingMessage stop at their next check.
        /// </summary>
        private void Window1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            imageCache.Clear();
            deleteAllMessage();
            trayIcon.Visible = false;
            threadClosing = true;
        }

        /// <summary>
        /// Lazy iterator: each page is fetched only when the caller consumes past the previous one,
        /// starting at cursor -1 and following next_cursor until it is 0. With MaximumUsers 400,
        /// cnt reaches 400 after the 400th ID, so the 401st hits yield break.
        /// </summary>
        internal IEnumerable<String> EnumerateListMemberID(string userName, string listName, string user, string pass)
        {
            string listMembersApi = String.Format(ListMembersApiFormat, userName, listName);
            // Appended after the first Format on purpose; formatting once with this already
            // present would put the user name into the cursor slot.
            listMembersApi += "?cursor={0}";
            long nextCursor = -1;
            int cnt = 0;
            do
            {
                // The resolver carries the credentials used when XmlReader fetches the page URL.
                using (var reader = XmlReader.Create(String.Format(listMembersApi, nextCursor), new XmlReaderSettings
                {
                    XmlResolver = new XmlTwitterResolver
                    {
                        userName = user,
                        passWord = pass
                    }
                }))
                {
                    XElement resp = XElement.Load(reader);
                    foreach (var id in
                        from x in resp.Descendants("user")
                        select (String)x.Element("id"))
                    {
                        if (cnt > MaximumUsers - 1)
                        {
                            yield break;
                        }
                        cnt++;
                        yield return id;
                    }
                    // A page without next_cursor makes this line throw, which ends enumeration
                    // with an exception.
                    nextCursor = long.Parse(resp.Element("next_cursor").Value);
                }
                if (nextCursor == 0)
                {
                    yield break;
                }
            } while (true);
        }

        /// <summary>
        /// Three passes over rows spaced vPos apart; e.g. Height 1080 and commentsCol 12 give vPos
        /// 90 and rows 0, 90, …, 990. The first free row wins, otherwise a half-offset pass (45,
        /// 135, …) runs, otherwise a random top. It then trims the oldest comment when the count is
        /// over maxComments.
        /// </summary>
        double GetNewMessageTop(Canvas cv, Rect rc)
        {
            double nv = -1;

            double vPos = rectangleClip.Height / appSettings.commentsCol;
            double v = rectangleClip.Top;

            // 粗く上から詰めて重ならならいのを選択
            while (v < rectangleClip.Bottom)
            {
                // Skipping the previous row within one second applies only to this pass;
                // half-offset rows never equal a first-pass value.
                if (v == beforeCol && (beforeTime.AddMilliseconds(1000.0) > DateTime.Now))
                {
                }
                else
                {
                    if (!isCollided(rc, v))
                    {
                        nv = v;
                        break;
                    }
                    // Stops scanning early if the new canvas has no laid-out height or the window
                    // is closing; nv then stays -1 and the next pass runs.
                    if (cv.ActualHeight == 0 || threadClosing)
                    {
                        break;
                    }

                }
                v += vPos;
            }
            if (nv < 0)
            {
                // なかったらギッシリ詰める
                v = rectangleClip.Top + vPos / 2;
                while (v < rectangleClip.Bottom)
                {
                    if (!isCollided(rc, v))
                    {
                        nv = v;
                        break;
                    }
                    if (cv.ActualHeight == 0 || threadClosing)
                    {
                        break;
                    }
                    v += vPos;
                }
            }
            if (nv < 0)
            {
                // Random fallback: with Height 1080 and vPos 90, rnd.Next(990) + 45 gives a top
                // between 45 and 1034, so the row stays within the area.
                nv = rectangleClip.Top + rnd.Next((int)(rectangleClip.Height - vPos)) + vPos / 2;
            }

            beforeCol = nv;
            beforeTime = DateTime.Now;

            // The new canvas is already in MainCanvas when this runs, so the count includes it;
            // the canvas with the smallest Left has travelled farthest and is the one removed.
            var cvs = from control in MainCanvas.Children.Cast<Canvas>()
                      where control != null
                      select control;
            int cnt = 0;
            double x = rectangleClip.Width;
            Canvas c = null;
            foreach (var canv in cvs)
            {
                cnt++;
                if (x > Canvas.GetLeft(canv))
                {
                    c = canv;
                    x = Canvas.GetLeft(canv);
                }
            }
            if (cnt > appSettings.maxComments)
            {
                MainCanvas.Children.Remove(c);
            }
            return nv;
        }

        // 流れるコメントと交差時間があるかを調べます
        private bool isCollided(Rect rc, double vPos)
        {
            var cvs = from control in MainCanvas.Children.Cast<Canvas>()
                      where control != null
                      select control;
            foreach (var canv in cvs)
            {
                if (!double.IsNaN(Canvas.GetLeft(canv)))
                {
                    Rect rArea = new Rect(
                                Canvas.GetLeft(canv),
                                Canvas.GetTop(canv) - 1,
                                canv.ActualWidth,
                                canv.ActualHeight);

                    Rect rArea2 = new Rect(
                                rc.X,
                                vPos,
                                rc.Width,
                                rc.Height);

                    if (rArea2.IntersectsWith(rArea))
                    {
                        return true;
                    }

                    double vFrame = rectangleClip.Height / appSettings.commentsCol;
                    // Same-row test: the vertical centres must lie within 5% of the row height of
                    // each other.
                    if (rArea.Top + rArea.Height / 2 - vFrame * 0.05 <= rArea2.Top + rArea2.Height / 2 && rArea2.Top + rArea2.Height / 2 <= rArea.Top + rArea.Height / 2 + vFrame * 0.05)
                    {
                        // Every comment crosses its own width plus the flow width in totalTime
                        // seconds, so wider comments are faster; this matches the animation set up
                        // in AddFlowingMessage.
                        double vA = (rArea.Width + rectangleClip.Width) / appSettings.totalTime;
                        double vB = (rArea2.Width + rectangleClip.Width) / appSettings.totalTime;
                        // Compares when the existing tail clears with when the new head arrives:
                        // with totalTime 10, width 1000, existing 200 wide at 500, the tail takes
                        // 700/120 ≈ 5.8 s; a new 400-wide one at 1000 takes 1000/140 ≈ 7.1 s, so
                        // it passes.
                        if ((rArea.Left + rArea.Width) / vA > rArea2.Left / vB)
                        {
                            return true;
                        }
                        // Also treated as collided when the existing comment starts at or right of
                        // the candidate, or its right edge reaches the candidate's left.
                        if (rArea.Left >= rArea2.Left)
                        {
                            return true;
                        }
                        if (rArea.Right >= rArea2.Left)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // すべてのコメントを削除する
        void deleteAllMessage()
        {
            MainCanvas.Children.Clear();
        }

        // 設定を保存する
        void saveSetting()
        {
            // Overwrites the file as UTF-8 XML; any failure is swallowed, so nothing reports a
            // settings file that failed to write.
            try
            {
                string pathsave = AppDomain.CurrentDomain.BaseDirectory + "\\" + fileName;
                using (StreamWriter sw = new StreamWriter(pathsave, false, Encoding.UTF8))
                {
                    XmlSerializer sr = new XmlSerializer(typeof(Settings));
                    sr.Serialize(sw, appSettings);
                }
            }
            catch (Exception) { }
        }

        // 設定を呼び出す
        void loadSetting()
        {
            // StreamReader still detects the UTF-8 byte order mark that saveSetting writes. A
            // missing file is created with defaults, and a parse failure leaves the default
            // Settings in use.
            try
            {
                string pathsave = AppDomain.CurrentDomain.BaseDirectory + "\\" + fileName;
                if (File.Exists(pathsave))
                {
                    using (StreamReader sr = new StreamReader(pathsave, Encoding.Default))
                    {
                        XmlSerializer xs = new XmlSerializer(typeof(Settings));
                        appSettings = (Settings)xs.Deserialize(sr);
                    }
                }
                else
                {
                    saveSetting();
                }
            }
            catch (Exception) { }
        }

        bool isSpecialUser(String str)
        {
            // Wraps the fragment in an inline case-insensitive group; the match may occur anywhere
            // in the name.
            return Regex.IsMatch(str, "(?i:" + SpecialUsers + ")");
        }

        string removeURL(string str)
        {
            string pattern = @"\s*https?://[-_.!~*'()a-zA-Z0-9;/?:@&=+$,%#]+\s*";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return regex.Replace(str, "");
        }

        string removeHashTags(string str)
        {
            // The comma-separated keywords become a regex alternation, e.g. "#a,#b" becomes
            // "(?i:#a|#b)"; each keyword is used as a pattern, so regex metacharacters in it take
            // effect. Nearby spaces are kept.
            string hashTags = appSettings.hashTags.Replace(',', '|');
            str = Regex.Replace(str, "(?i:" + hashTags + ")", "");
            return str;
        }

        /// <summary>
        /// &amp;amp; is decoded last so that "&amp;amp;lt;" becomes "&amp;lt;" rather than "&lt;".
        /// </summary>
        string convertHtmlEscape(string str)
        {
            str = str.Replace("&lt;", "<");
            str = str.Replace("&gt;", ">");
            str = str.Replace("&quot;", "\"");
            str = str.Replace("&amp;", "&");
            return str;
        }

        string removeUstreamChat(string str)
        {
            // Removes a trailing "(#tag live at URL )" or "(@name Broadcasting live at URL )"
            // notice together with its surrounding whitespace.
            string pattern = @"\s*\([#@]([A-Za-z0-9_]+) (Broadcasting )?live at https?://[-_.!~*'()a-zA-Z0-9;/?:@&=+$,%#]+ \)\s*";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return regex.Replace(str, "");
        }

        string removeTwitterUserName(string str)
        {
            // Whitespace on both sides is removed too, so "hi @bob there" becomes "hithere"; the
            // hashtag filter below behaves the same way.
            string pattern = @"\s*@([A-Za-z0-9_]+)\s*";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return regex.Replace(str, "");
        }

        string removeTwitterHashTags(string str)
        {
            string pattern = @"\s*#([A-Za-z0-9_]+)\s*";
            Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return regex.Replace(str, "");
        }

        // フォローを辞めたユーザーでもIDリストを保存してたら流れるので
        // 起動時のタイミングでIDリストを取得する
        string getListIDs()
        {
            // Runs on every connection attempt in addMessage, so each reconnect sends the list
            // membership as it is at that moment.
            return String.Join(",", EnumerateListMemberID(appSettings.listUserName, appSettings.listName, appSettings.userName, Password).ToArray());
        }

        delegate void AddMessageDelegate(string jsontext);

        /// <summary>
        /// Runs on the UI thread via the Dispatcher. It parses the status JSON into XML, filters
        /// the text, builds icon and outlined text in a Canvas, places it with GetNewMessageTop,
        /// and animates it off the left edge.
        /// </summary>
        void AddFlowingMessage(string jsontext)
        {
            if (threadClosing)
            {
                return;
            }

            // The +10 margin allows a brief overshoot; GetNewMessageTop trims back to maxComments
            // when it places a comment.
            if (commentCount > appSettings.maxComments + 10)
            {
                return;
            }

            string tweet = "";
            // A status without a text element is dropped silently.
            using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsontext), XmlDictionaryReaderQuotas.Max))
            {
                var resp = XElement.Load(reader);
                try
                {
                    tweet = resp.Element("text").Value;
                    tweet = tweet.Replace("\n", "");
                    tweet = tweet.Replace("\r", "");
                }
                catch (Exception)
                {
                    return;
                }
            }

            string username = "";
            using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsontext), XmlDictionaryReaderQuotas.Max))
            {
                var resp = XElement.Load(reader);
                username = resp.Element("user").Element("screen_name").Value;
            }


            double vPos = rectangleClip.Height / appSettings.commentsCol;

            // HTMLエスケープ
            tweet = convertHtmlEscape(tweet);
            if (appSettings.isRemoveUstreamChat)
            {
                tweet = removeUstreamChat(tweet);
            }
            if (appSettings.isRemoveTwitterUsername)
            {
                tweet = removeTwitterUserName(tweet);
            }
            if (appSettings.isRemoveAllHashTags)
            {
                tweet = removeTwitterHashTags(tweet);
            }
            if (appSettings.isRemoveURL)
            {
                tweet = removeURL(tweet);
            }
            if (!appSettings.isListMode && !appSettings.isOtherStreamMode && appSettings.isRemoveMatchKeyword)
            {
                tweet = removeHashTags(tweet);
            }

            string URL = "";
            using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(jsontext), XmlDictionaryReaderQuotas.Max)) {
                var resp = XElement.Load(reader);
                URL = resp.Element("user").Element("profile_image_url").Value;
                // Rewrites a sized profile image name to the normal size, e.g. "x_bigger.png"
                // becomes "x_normal.png"; the dot is unescaped, so any character matches there.
                URL = Regex.Replace(URL, "(normal|bigger).(jpg|jpeg|gif|png)", "normal.$2");
            }

            OutlineTextControl outline = new OutlineTextControl
            {
                Text = tweet,
                Bold = true,
                Fill = Brushes.White,
            };
            // アウトライン文字作る
            outline.FontSize = (int)(vPos * 0.75);
            outline.StrokeThickness = (ushort)appSettings.outlineThickness;
            outline.Stroke = Brushes.Black;
            if (isSpecialUser(username))
            {
                outline.Stroke = Brushes.DarkRed;
            }
            outline.Quality = appSettings.renderQuality;
            outline.CreateText();
            // アイコン
            Image img = new Image
            {
                Stretch = Stretch.Uniform,
            };
            // Icon fills the row minus the margin on both sides, e.g. 90 - 2×5 = 80.
            double iconSize = vPos - (appSettings.iconMargin * 2);
            BitmapImage imgsrc = imageCache.getImage(URL);
            // On a cache miss the image downloads asynchronously; the handler resizes the icon,
            // stores the image in the cache, and detaches itself so it runs only once.
            if (imgsrc == null)
            {
                imgsrc = new BitmapImage(new Uri(URL));
                EventHandler img_Completed = null;
                img_Completed = (s, e) =>
                {
                    imgsrc.DownloadCompleted -= img_Completed;
                    img.Width = iconSize;
                    img.Height = iconSize;

                    imageCache.setImage(URL, imgsrc);
                };
                imgsrc.DownloadCompleted += img_Completed;
            }
            try
            {
                img.Source = imgsrc;
            }
            catch (Exception)
            {
            }
            img.Width = iconSize;
            img.Height = iconSize;

            //新規作成
            Canvas cv = new Canvas();
            cv.Children.Add(img);
            cv.Children.Add(outline);
            // The text is shifted right by one row height, leaving a square slot at the left for
            // the icon.
            Canvas.SetLeft(outline, vPos);
            // Added to MainCanvas before measuring, because ActualWidth and ActualHeight are set
            // only after layout in the visual tree.
            MainCanvas.Children.Add(cv);

            //2度レンダリングしないと取得できない
            img.UpdateLayout();
            outline.UpdateLayout();
            //configと変えたとき用にoutlineを中央に配置しなおす
            Canvas.SetTop(outline, (vPos - outline.ActualHeight) / 2 + outline.ActualHeight / 20);
            Canvas.SetTop(img, appSettings.iconMargin);

            cv.Height = vPos;
            cv.Width = outline.ActualWidth + vPos;
            cv.UpdateLayout();
            // The candidate rectangle starts at the right edge, where the animation begins, so
            // collision checks judge the comment at its entry point.
            Rect rc = new Rect(
                rectangleClip.Right,
                rectangleClip.Top,
                outline.ActualWidth + vPos,
                vPos
            );
            // GetNewMessageTop may also remove the oldest comment from MainCanvas here.
            Canvas.SetTop(cv, GetNewMessageTop(cv, rc));

            // アニメーション作る
            DoubleAnimation animation = new DoubleAnimation
            {
                From = rectangleClip.Right,
                To = rectangleClip.Left - (outline.ActualWidth + vPos)
            };
            animation.Duration = new Duration(TimeSpan.FromSeconds(appSettings.totalTime));
            Timeline.SetDesiredFrameRate(animation, appSettings.frameRate);

            // Paired with the Unloaded decrement below, which fires whether the canvas leaves at
            // animation end or is trimmed by GetNewMessageTop.
            commentCount++;

            EventHandler animation_Completed = null;
            // Both handlers remove themselves after running once, so the closures do not keep the
            // canvas referenced from the animation or the canvas itself.
            animation_Completed = (s, e) =>
            {
                animation.Completed -= animation_Completed;
                cv.Children.Remove(outline);
                cv.Children.Remove(img);
                MainCanvas.Children.Remove(cv);
            };
            animation.Completed += animation_Completed;
            RoutedEventHandler cv_unloaded = null;
            cv_unloaded = (s, e) =>
            {
                cv.Unloaded -= cv_unloaded;
                commentCount--;
            };
            cv.Unloaded += cv_unloaded;

            cv.BeginAnimation(Canvas.LeftProperty, animation);
        }

        // 非同期でコメントを流す
        protected virtual void addMessageAsync(object sender, DoWorkEventArgs e)
        {
            // DoWork runs on a pool thread; Dispatcher.Invoke blocks that worker, not the reader
            // thread, until the UI thread finishes AddFlowingMessage.
            string jsonarg = (String)e.Argument;
            this.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new AddMessageDelegate(AddFlowingMessage),
                jsonarg
            );
        }

        /// <summary>
        /// Reconnect loop on the reader thread: each pass POSTs a filter request and reads one JSON
        /// object per line until the stream ends or errors, then starts again unless threadClosing
        /// is set.
        /// </summary>
        void addMessage()
        {
            int errWaitMsec = 250;
            while (!threadClosing)
            {
                string api = StreamApi;
                if (appSettings.isOtherStreamMode)
                {
                    api = appSettings.otherStreamURL;
                }
                HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(api);
                wr.Method = "POST";
                wr.KeepAlive = true;
                wr.ContentType = "application/x-www-form-urlencoded";
                // Later assignments override: list mode sends follow=IDs instead of
                // track=keywords, and other-stream mode sends an empty body.
                var bf = System.Text.Encoding.UTF8.GetBytes("track=" + appSettings.hashTags);
                if (appSettings.isListMode)
                {
                    bf = System.Text.Encoding.UTF8.GetBytes("follow=" + getListIDs());
                }
                if (appSettings.isOtherStreamMode)
                {
                    bf = System.Text.Encoding.UTF8.GetBytes("");
                }
                wr.ContentLength = bf.Length;
                wr.Headers.Add("Authorization", "Basic " + System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(appSettings.userName + ":" + Password)));
                try
                {
                    using (Stream sw = wr.GetRequestStream()) {
                        sw.Write(bf, 0, bf.Length);
                        using (WebResponse wp = wr.GetResponse())
                        using (StreamReader sr = new StreamReader(wp.GetResponseStream())) {
                            // A successful connection resets the backoff, so only consecutive
                            // authorization failures escalate.
                            errWaitMsec = 250;
                            while (true)
                            {
                                // Checked both before and after the blocking ReadLine, so a close
                                // is noticed only once the next line, or a blank keep-alive line,
                                // arrives.
                                if (threadClosing)
                                {
                                    wr.Abort();
                                    System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                                    return;
                                }
                                string jsonarg = sr.ReadLine();
                                if (jsonarg == null)
                                {
                                    break;
                                }
                                if (jsonarg.Length <= 0)
                                {
                                    continue;
                                }
                                if (threadClosing)
                                {
                                    wr.Abort();
                                    System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                                    return;
                                }
                                jsonarg = jsonarg.Replace("\r", "");
                                try
                                {
                                    // Only lines carrying a "text" field and no "event" field are
                                    // shown; a blank line is skipped above before this point.
                                    if (jsonarg.IndexOf("\"text\":") > -1 && jsonarg.IndexOf("\"event\":") == -1)
                                    {
                                        BackgroundWorker bw = new BackgroundWorker();
                                        bw.DoWork += new DoWorkEventHandler(addMessageAsync);
                                        bw.RunWorkerAsync(jsonarg);
                                        System.Threading.Thread.Sleep(CommentWait);
                                    }
                                }
                                catch (Exception e)
                                {
                                    throw new Exception(e.Message);
                                }
                            }
                        }
                    }
                }
                catch (WebException e)
                {
                    string errbody = "";
                    if (e != null && e.Response is HttpWebResponse)
                    {
                        if ((e.Response as HttpWebResponse).StatusCode == HttpStatusCode.NotAcceptable)
                        {
                            StreamReader errbodyreader = new StreamReader((e.Response as HttpWebResponse).GetResponseStream());
                            errbody = errbodyreader.ReadToEnd();
                            throw new WebException(e.Message + " / " + errbody);
                        }
                        else if ((e.Response as HttpWebResponse).StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // Backoff on 401: 250 → 2000 → 10000 → 20000 → 40000 → 80000 → 160000;
                            // the sixth consecutive failure exceeds 99999 and is rethrown, ending
                            // the thread.
                            if (errWaitMsec < 2000)
                            {
                                errWaitMsec = 2000;
                            }
                            else if (errWaitMsec < 10000)
                            {
                                errWaitMsec = 10000;
                            }
                            else
                            {
                                errWaitMsec *= 2;
                            }
                            if (errWaitMsec > 99999)
                            {
                                throw;
                            }
                            Thread.Sleep(errWaitMsec);
                        }
                        else
                        {
                            // Any other HTTP status is rethrown with the response body appended,
                            // ending the reader thread and reaching
                            // Application_UnhandledException.
                            StreamReader errbodyreader = new StreamReader((e.Response as HttpWebResponse).GetResponseStream());
                            errbody = errbodyreader.ReadToEnd();
                            throw new WebException(e.Message + " / " + errbody);
                        }
                    }
                    else
                    {
                        // Failures without an HTTP response and IOExceptions wait the current
                        // delay and reconnect.
                        Thread.Sleep(errWaitMsec);
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(errWaitMsec);
                }
                finally
                {
                    // Runs on every pass, including normal stream end, so each connection is torn
                    // down before the next request.
                    wr.Abort();
                }
            }
        }

        /// <summary>
        /// Receives exceptions that go unhandled on any thread of the application domain, including
        /// the reader thread.
        /// </summary>
        static public void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null) {
                ShowErrorMessage(ex, "Application_UnhandledExceptionによる例外通知です。");
            }
        }

        static public void ShowErrorMessage(Exception ex, string extraMessage)
        {
            // Shows the exception message and stack trace under Japanese headings; the
            // extraMessage argument is not included in the text.
            System.Windows.MessageBox.Show("エラーが発生しました。\n\n【エラー内容】\n" + ex.Message + "\n\n【スタックトレース】\n" + ex.StackTrace);
        }
    }
}
