using System.Windows;

namespace DepthTransformer
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 应用保存的语言
            SettingsTools.ResetLanguage(DepthTransformer.Properties.Settings.Default.Language);
            base.OnStartup(e);
        }
    }
}
