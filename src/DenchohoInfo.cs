/*
 * Plain data holder with public string fields and no logic, so any value stays null until a caller
 * sets it.
 */
namespace prisara
{
    /// <summary>
    /// 電子帳簿保存法対応で PDF から読み取った取引情報とリネーム後のパス。
    /// </summary>
    public class DenchohoInfo
    {
        public string OriginalPath;
        public string Date;
        public string Amount;
        public string Partner;
        public string RegistrationNumber;
        public string NewPath;
    }
}
