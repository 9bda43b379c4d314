namespace BELROREN.FENREREN.Book.Winform
{
    /// <summary>
    /// 配置（Config\Settings.json 与用户的 CWSettings.json）
    /// </summary>
    public class Settings
    {
        /// <summary>预订台网站地址，以 / 结尾</summary>
        public string DomainAddress { get; set; }

        /// <summary>显示两个测试按钮</summary>
        public bool IsTest { get; set; }

        /// <summary>页面缩放比例，0 表示尚未测量</summary>
        public double ZoomRate { get; set; }

        /// <summary>来电弹窗方式</summary>
        public PopTypeEnum PopType { get; set; }

        public int DetailWidth { get; set; }

        public int DetaiHeight { get; set; }

        /// <summary>安装类型：PC 或 Pad，未选择时为 null</summary>
        public string InstallType { get; set; }
    }

    /// <summary>
    /// 来电弹窗方式，其值即页面收到的 popType
    /// </summary>
    public enum PopTypeEnum
    {
        居中 = 10,
        右下角 = 20
    }
}
