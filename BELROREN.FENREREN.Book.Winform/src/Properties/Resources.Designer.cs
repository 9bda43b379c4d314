namespace BELROREN.FENREREN.Book.Winform.Properties
{
    /// <summary>
    /// 强类型资源（Resources.resx）
    /// </summary>
    internal class Resources
    {
        static readonly System.Resources.ResourceManager resourceManager = new System.Resources.ResourceManager("BELROREN.FENREREN.Book.Winform.Properties.Resources", typeof(Resources).Assembly);

        internal static System.Drawing.Bitmap 启动中2732x2048 => (System.Drawing.Bitmap)resourceManager.GetObject("启动中2732x2048");
    }
}
