/*
 * Settings dialog that starts the main window. On load it reads an XML settings file from the
 * application's base directory, pushes it into the controls through the settingData setter, and
 * lists every monitor. The start button reads the controls back through the getter, saves them,
 * opens Window1 covering the chosen monitor and closes itself. The password is kept encrypted in
 * the file through aesEncrypt, and a second button opens Window3 so the user can drag out the
 * resize area.
 */
using System;
using System.Text;
using System.IO;
using System.Xml.Serialization;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace elvaza
{
    /// <summary>
    /// Window2.xaml の相互作用ロジック
    /// </summary>
    public partial class Window2 : Window
    {
        // 設定ファイル名
        private const string fileName = "setting.txt";

        internal string Password { get; set; }
        internal int monitor { get; set; }

        // 設定用ビットスクランブル code
        internal static readonly string ivCode16 = "iyd0iOrFsBEp7LOW";
        internal static readonly string code8 = "diqoMrly";
        internal static readonly string salt8 = "NE19d6xL";

        /// <summary>
        /// The last loaded or committed settings; saveSetting serializes this field, so it has to
        /// be assigned before saveSetting runs.
        /// </summary>
        private Settings appSettings = new Settings();

        internal Window2()
        {
            InitializeComponent();

            // アイコンの設定
            MemoryStream iconStream = new MemoryStream();
            // Save leaves the stream at its end, so Position is reset to 0 before
            // BitmapFrame.Create reads it.
            Properties.Resources.n2witter.Save(iconStream);
            iconStream.Position = 0;
            this.Icon = BitmapFrame.Create(iconStream);

            // タイトルにバージョンを表示
            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            this.Title += string.Format("  Ver {0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
        }

        /// <summary>
        /// Order matters: loadSetting fills appSettings, the setter copies it into the controls,
        /// and only then can a caller-supplied Password replace the decrypted one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 設定の読み込み
            loadSetting();
            settingData = appSettings;

            if (Password != null)
            {
                txt_passWord.Password = Password;
            }

            // モニタ一覧の作成
            int monitorCount = System.Windows.Forms.SystemInformation.MonitorCount;
            // Each list entry's index equals its index in Screen.AllScreens, which both button
            // handlers use to look the screen up again.
            for (int index = 0; index < monitorCount; index++)
            {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.AllScreens[index];
                string deviceName = screen.DeviceName;
                // The device name is cut at its first NUL character, so a name such as
                // "\\.\DISPLAY1" followed by padding is listed as "0 : \\.\DISPLAY1".
                if (deviceName.IndexOf("\0") > -1)
                {
                    deviceName = deviceName.Substring(0, deviceName.IndexOf("\0"));
                }
                list_monitor.Items.Add(string.Format("{0} : {1}", index, deviceName));
            }
            list_monitor.SelectedIndex = 0;
            // Only a positive monitor value overrides the default selection of the first entry.
            if (monitor > 0)
            {
                list_monitor.SelectedIndex = monitor;
            }

            this.Focus();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // With an empty password nothing is saved and the dialog stays open.
            if (txt_passWord.Password == "")
            {
                return;
            }

            // 設定の保存
            try
            {
                // The getter parses the text boxes, so bad numbers raise FormatException or
                // OverflowException here; the message is shown and the method returns before
                // anything is saved or opened.
                appSettings = settingData;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                MessageBox.Show(ex.Message);
                return;
            }
            saveSetting();

            // 選択したモニタ全体にメイン画面を表示
            Window1 mainWindow = new Window1(list_monitor.SelectedIndex);
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.AllScreens[list_monitor.SelectedIndex];
            mainWindow.Password = txt_passWord.Password;
            mainWindow.Top = screen.Bounds.Top;
            mainWindow.Left = screen.Bounds.Left;
            mainWindow.Width = screen.Bounds.Width;
            mainWindow.Height = screen.Bounds.Height;
            mainWindow.Show();

            Close();
        }

        /// <summary>
        /// The getter builds a new Settings object from the controls on every read and parses
        /// numbers with the current culture; the setter pushes one object's values back into the
        /// controls.
        /// </summary>
        private Settings settingData
        {
            get
            {
                Settings settings = new Settings();
                settings.isRemoveMatchKeyword = chk_isRemoveMatchKeyword.IsChecked.Value;
                settings.isRemoveTwitterUsername = chk_isRemoveTwitterUsername.IsChecked.Value;
                settings.isRemoveURL = chk_isRemoveURL.IsChecked.Value;
                settings.isRemoveUstreamChat = chk_isRemoveUstreamChat.IsChecked.Value;
                settings.isRemoveAllHashTags = chk_isRemoveAllHashTags.IsChecked.Value;
                settings.maxComments = int.Parse(txt_maxComments.Text);
                settings.commentsCol = int.Parse(txt_commentsCol.Text);
                settings.totalTime = double.Parse(txt_totalTime.Text);
                settings.iconMargin = int.Parse(txt_iconMargin.Text);
                settings.outlineThickness = int.Parse(txt_outlineThickness.Text);
                settings.expireCacheMinutes = int.Parse(txt_expireCacheMinutes.Text);
                settings.frameRate = int.Parse(txt_frameRate.Text);
                settings.renderQuality = sld_renderQuality.Value;
                settings.userName = txt_userName.Text;
                settings.hashTags = txt_hashTags.Text;
                settings.resizeAreaX1 = int.Parse(txt_resizeAreaX1.Text);
                settings.resizeAreaY1 = int.Parse(txt_resizeAreaY1.Text);
                settings.resizeAreaX2 = int.Parse(txt_resizeAreaX2.Text);
                settings.resizeAreaY2 = int.Parse(txt_resizeAreaY2.Text);
                settings.isResizeMode = chk_isResizeMode.IsChecked.Value;
                settings.isListMode = rb_listMode.IsChecked.Value;
                settings.listUserName = txt_listUserName.Text;
                settings.listName = txt_listName.Text;
                settings.isOtherStreamMode = rb_otherStreamMode.IsChecked.Value;
                settings.otherStreamURL = txt_otherStreamURL.Text;

                // パスワードは暗号化して保持
                if (txt_passWord.Password != "")
                {
                    aesEncrypt encryptor = new aesEncrypt();
                    settings.passWord = encryptor.encrypt(txt_passWord.Password, ivCode16, code8, salt8);
                }
                return settings;
            }
            set
            {
                Settings settings = value;
                chk_isRemoveMatchKeyword.IsChecked = settings.isRemoveMatchKeyword;
                chk_isRemoveTwitterUsername.IsChecked = settings.isRemoveTwitterUsername;
                chk_isRemoveURL.IsChecked = settings.isRemoveURL;
                chk_isRemoveUstreamChat.IsChecked = settings.isRemoveUstreamChat;
                chk_isRemoveAllHashTags.IsChecked = settings.isRemoveAllHashTags;
                txt_maxComments.Text = settings.maxComments.ToString();
                txt_commentsCol.Text = settings.commentsCol.ToString();
                txt_totalTime.Text = settings.totalTime.ToString();
                txt_iconMargin.Text = settings.iconMargin.ToString();
                txt_outlineThickness.Text = settings.outlineThickness.ToString();
                txt_expireCacheMinutes.Text = settings.expireCacheMinutes.ToString();
                txt_frameRate.Text = settings.frameRate.ToString();
                sld_renderQuality.Value = settings.renderQuality;
                txt_userName.Text = settings.userName;
                txt_hashTags.Text = settings.hashTags;
                txt_resizeAreaX1.Text = settings.resizeAreaX1.ToString();
                txt_resizeAreaY1.Text = settings.resizeAreaY1.ToString();
                txt_resizeAreaX2.Text = settings.resizeAreaX2.ToString();
                txt_resizeAreaY2.Text = settings.resizeAreaY2.ToString();
                chk_isResizeMode.IsChecked = settings.isResizeMode;
                rb_listMode.IsChecked = settings.isListMode;
                rb_otherStreamMode.IsChecked = settings.isOtherStreamMode;
                txt_otherStreamURL.Text = settings.otherStreamURL;
                txt_listUserName.Text = settings.listUserName;
                txt_listName.Text = settings.listName;

                // 暗号化されたパスワードを復号
                if (settings.passWord != null)
                {
                    aesEncrypt encryptor = new aesEncrypt();
                    txt_passWord.Password = encryptor.decrypt(settings.passWord, ivCode16, code8, salt8);
                }
            }
        }

        /// <summary>
        /// Overwrites the file (append is false) as UTF-8 XML; any exception is swallowed, so a
        /// failed save goes unnoticed.
        /// </summary>
        private void saveSetting()
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "\\" + fileName;
                using (StreamWriter writer = new StreamWriter(path, false, Encoding.UTF8))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                    serializer.Serialize(writer, appSettings);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Reads with Encoding.Default, but StreamReader still detects the UTF-8 byte order mark
        /// that StreamWriter writes with Encoding.UTF8. Any error, such as malformed XML, is
        /// swallowed and leaves appSettings at its previous value.
        /// </summary>
        private void loadSetting()
        {
            try
            {
                string path = AppDomain.CurrentDomain.BaseDirectory + "\\" + fileName;
                if (File.Exists(path))
                {
                    using (StreamReader reader = new StreamReader(path, Encoding.Default))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                        appSettings = (Settings)serializer.Deserialize(reader);
                    }
                }
                else
                {
                    // 設定ファイルが無い場合は作成
                    saveSetting();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Focusing a mode's text box selects that mode's radio button; the three handlers below do
        /// the same for list mode and the stream URL mode.
        /// </summary>
        private void txt_hashTags_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            rb_trackingMode.IsChecked = true;
        }

        private void txt_listUserName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            rb_listMode.IsChecked = true;
        }

        private void txt_listName_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            rb_listMode.IsChecked = true;
        }

        private void txt_otherStreamURL_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            rb_otherStreamMode.IsChecked = true;
        }

        /// <summary>
        /// Opens the link in the default browser; marking the event handled stops it routing
        /// further.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("http://author.example");
            e.Handled = true;
        }

        /// <summary>
        /// Hides this dialog, turns on resize mode, and shows Window3 modally over the selected
        /// screen; afterwards the dialog and the cursor position are restored whatever the result.
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // カーソル位置を退避
            System.Drawing.Point cursorPosition = System.Windows.Forms.Cursor.Position;

            this.Visibility = Visibility.Hidden;
            chk_isResizeMode.IsChecked = true;

            // 選択したモニタ全体に範囲選択画面を表示
            Window3 selector = new Window3();
            selector.Owner = this;
            selector.WindowStartupLocation = WindowStartupLocation.Manual;
            System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.AllScreens[list_monitor.SelectedIndex];
            selector.Top = screen.Bounds.Top;
            selector.Left = screen.Bounds.Left;
            selector.Width = screen.Bounds.Width;
            selector.Height = screen.Bounds.Height;
            // Starts the cursor at the screen's top-left corner while the selector is open.
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point(screen.Bounds.Left, screen.Bounds.Top);

            selector.ShowDialog();
            // Window3 returns its top-left corner plus size in window-relative units; for x=100
            // and width=300 the fields become X1=100 and X2=400.
            if (selector.DialogResult == true)
            {
                txt_resizeAreaX1.Text = selector.x.ToString();
                txt_resizeAreaY1.Text = selector.y.ToString();
                txt_resizeAreaX2.Text = (selector.x + selector.width).ToString();
                txt_resizeAreaY2.Text = (selector.y + selector.height).ToString();
            }

            this.Visibility = Visibility.Visible;
            System.Windows.Forms.Cursor.Position = cursorPosition;
        }

    }
}
