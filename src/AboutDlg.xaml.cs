/*
 * Shows an About window whose XAML binds to the window itself, exposing the version details of the
 * running program file through a dependency property.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace FCTerm3
{
    /// <summary>
    /// AboutDlg.xaml の相互作用ロジック
    /// </summary>
    public partial class AboutDlg : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// ファイル・バージョン情報
        /// </summary>
        public FileVersionInfo FileVersionInfo
        {
            get { return (FileVersionInfo)GetValue(FileVersionInfoProperty); }
            set { SetValue(FileVersionInfoProperty, value); }
        }
        /// <summary>
        /// Registered with a null default, so bindings see no version data until the constructor
        /// assigns it.
        /// </summary>
        public static readonly DependencyProperty FileVersionInfoProperty =
        DependencyProperty.Register("FileVersionInfo",
                                typeof(FileVersionInfo),
                                typeof(AboutDlg),
                                new UIPropertyMetadata(null));

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public AboutDlg()
        {
            InitializeComponent();

            // DataContext is set before the property is filled, so bindings pick the value up
            // through the dependency property's change notification.
            DataContext = this;
            // Element 0 of the command-line arguments is the program's own file path, so the
            // version info describes this executable.
            this.FileVersionInfo = FileVersionInfo.GetVersionInfo(System.Environment.GetCommandLineArgs()[0]);

        }

        /// <summary>
        /// OKボタンを押したとき呼び出される
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_OK(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string info)
        {
            // The event is raised only when at least one handler is subscribed.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
    }
}
