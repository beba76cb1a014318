/*
 * Holds the program's options as public read-write properties with a parameterless constructor,
 * which is what XmlSerializer needs to write them out and read them back. Initializers give the
 * defaults, and XmlSerializer constructs the object before filling it, so an element that is
 * missing from a saved file keeps its default.
 */
namespace elvaza
{
    /// <summary>
    /// setting.txt に XML で保存する設定
    /// </summary>
    public class Settings
    {
        public bool isRemoveMatchKeyword { get; set; }
        public bool isRemoveTwitterUsername { get; set; }
        public bool isRemoveURL { get; set; }
        public bool isRemoveUstreamChat { get; set; }
        public bool isRemoveAllHashTags { get; set; }
        public bool isResizeMode { get; set; }
        public bool isListMode { get; set; }
        public bool isOtherStreamMode { get; set; }

        /// <summary>
        /// Defaults for a fresh Settings; the bool options all start false.
        /// </summary>
        public int maxComments { get; set; } = 10;
        public int commentsCol { get; set; } = 3;
        public int iconMargin { get; set; } = 2;
        public int outlineThickness { get; set; } = 2;
        public int expireCacheMinutes { get; set; } = 10;
        public int frameRate { get; set; } = 20;
        /// <summary>
        /// The four resize-area coordinates have no initializer, so they start at 0.
        /// </summary>
        public int resizeAreaX1 { get; set; }
        public int resizeAreaY1 { get; set; }
        public int resizeAreaX2 { get; set; }
        public int resizeAreaY2 { get; set; }

        public double totalTime { get; set; } = 5.0;
        public double renderQuality { get; set; }

        /// <summary>
        /// The text options start as empty strings rather than null.
        /// </summary>
        public string userName { get; set; } = "";
        public string hashTags { get; set; } = "";
        public string listUserName { get; set; } = "";
        public string listName { get; set; } = "";
        public string otherStreamURL { get; set; } = "";

        // 暗号化したパスワード
        public byte[] passWord { get; set; }
    }
}
