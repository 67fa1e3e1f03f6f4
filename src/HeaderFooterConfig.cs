/*
 * A plain settings holder with public fields and no behaviour of its own. Its default values are
 * the ones described in its summary.
 */
namespace prisara
{
    /// <summary>
    /// ヘッダー・フッター設定。既定値はダイアログで何も選ばなかったときの値
    /// （種類 0 = 印字なし、配置 1 = 左、全ページに印字、游ゴシック）。
    /// </summary>
    public class HeaderFooterConfig
    {
        public string Header1 = "";
        public string Header2 = "";
        public string Foot1 = "";
        public string Foot2 = "";
        /// <summary>
        /// StartPage, EndPage and StartNumber are independent ints, and nothing in this class
        /// relates them or limits their range.
        /// </summary>
        public int StartPage = 1;
        public int EndPage = 0;
        public int StartNumber = 1;
        public int HeaderFontSize = 10;
        public int FooterFontSize = 10;
        public int HeaderMargin = 20;
        public int FooterMargin = 20;
        public int HeaderSideMargin = 30;
        public int FooterSideMargin = 30;
        public int HeaderKind = 0;
        public int FooterKind = 0;
        public string HeaderFontName = "游ゴシック";
        public string FooterFontName = "游ゴシック";
        public int HeaderAlign = 1;
        public int FooterAlign = 1;
        public int HeaderPagePrint = 0;
        public int FooterPagePrint = 0;
        public bool HeaderAlternate;
        public bool FooterAlternate;
        public bool CombineAfterProcess;
        public bool EnableTextOutline;
        public bool EnableBackgroundFill;
    }
}
