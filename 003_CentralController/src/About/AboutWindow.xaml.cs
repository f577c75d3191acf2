using System.Windows;
using System.Windows.Controls;
using TranslateLib;

namespace CentralController.About
{
    /// <summary>
    /// AboutWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            // InitializeComponent must run first, because it creates the named text blocks that
            // the lines below assign to.
            InitializeComponent();

            // 设置窗口标题
            Title = LanguageDictionary.Get("关于") + LanguageDictionary.Get("软件名称");
            AboutContentText.Text = LanguageDictionary.Get("软件名称");
            ReleaseTimeText.Text = LanguageDictionary.s_version + " " + LanguageDictionary.s_release + " " + LanguageDictionary.Get("发布");
            RightInfoText.Text = "Copyright©2017 " + LanguageDictionary.Get("版权信息");
        }
    }
}
