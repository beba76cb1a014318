/*
 * Holds the state of the main display window that Window2 creates: the password and monitor index
 * handed over before Show, the XML fetch objects, defaults for comment layout, font, timing and
 * frame rate, wait intervals, and the mouse positions kept while the window is dragged.
 */
using System;
using System.Xml;
using System.Xml.XPath;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace elvaza
{
    /// <summary>
    /// Window1.xaml の相互作用ロジック
    /// </summary>
    public partial class Window1 : Window
    {
        /// <summary>
        /// Set by Window2 in plain text after construction and before Show, so it is not yet
        /// available inside the constructor.
        /// </summary>
        internal string Password { get; set; }
        internal int monitor { get; set; }


        XmlUrlResolver resolver = null;
        XmlDocument xmlDoc = new XmlDocument();
        XmlResolver xmlResolver = null;
        XmlNamespaceManager nm = null;

        // 場面で使う変数
        private static Random random = new Random(Environment.TickCount);
        private bool noCommentsMode = false;
        private int totalCommentsCount = 0;
        private int maxComments = 10;
        private int commentsCol = 3;

        // 文字の見栄え設定
        private Typeface captionTypeface;
        private int fontSize = 14;

        // どのくらいでコメントを画面に表示し終えるか（秒）
        private double commentTotalTime = 5.0;

        // アイコンの余白
        private int iconMargin = 2;

        // 縁取りの太さ指定
        private int outlineThickness = 2;

        // フレームレートを指定
        private int frameRate = 20;

        // 再取得をするURLの指定
        private string url_expireCachePolicy = "cache:default:revalidate";

        // twitter検索waitingタイム & otherstreamwaitingタイム
        DateTime startDT;
        DateTime endDT;
        /// <summary>
        /// Both waits are in whole seconds; startDT and endDT are the matching timestamps.
        /// </summary>
        const int twitterWaitingSeconds = 5;
        const int streamWaitingSeconds = 90;

        // ドロップダウンしている状態かどうか
        private bool isDrop = false;
        /// <summary>
        /// clickPoint, mousePoint, winX and winY are kept together for a window drag, with isDrop
        /// marking that one is in progress.
        /// </summary>
        private Point clickPoint;
        private Point mousePoint;
        private double winX, winY;
    }
}
