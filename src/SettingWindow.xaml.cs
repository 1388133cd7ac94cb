/*
 * Lets the user pick a serial port and a target address from 0 to 31, saves both to the user
 * settings on OK, and can instead return a chosen file path. Results are reported through a
 * MessageBoxResult DialogResult that hides Window.DialogResult and stays Cancel unless OK or a
 * file choice sets it. StartUp must be set before the window loads, since the Loaded handler uses
 * it to show or hide the file button.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO.Ports;
using System.Diagnostics;

namespace FCTerm3
{
    /// <summary>
    /// SettingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SettingWindow : Window
    {
        public bool StartUp { get; set; }

        /// <summary>
        /// Defaults to Cancel, so closing the window from its title bar reports Cancel.
        /// </summary>
        public new MessageBoxResult DialogResult { get; private set; } = MessageBoxResult.Cancel;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SettingWindow()
        {
            InitializeComponent();
            Loaded += SettingWindow_Loaded;
        }

        #region イベント処理
        /// <summary>
        /// 表示された時に呼ばれる
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SettingWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (StartUp)
            {
                fileButton.Visibility = Visibility.Visible;
            }
            else
            {
                fileButton.Visibility = Visibility.Collapsed;
            }

            // Refilling the list reselects the saved port, and then the selection handler is
            // called directly so the OK button is enabled only when a port is selected, even when
            // no matching port exists.
            refreshButton_Click(this, new RoutedEventArgs());
            portList_SelectionChanged(this, null);

            for (int i=0; i<32; ++i)
            {
                addressComboBox.Items.Add(i);
            }
            // The saved address indexes the 32 entries added above, so address n selects item n.
            addressComboBox.SelectedIndex = Properties.Settings.Default.Address;
        }

        /// <summary>
        /// OKボタンを押した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void okButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is the port name string added by refreshButton_Click; the cast gives
            // null when nothing is selected.
            Properties.Settings.Default.Port = portList.SelectedValue as string;

            Properties.Settings.Default.Address = (byte)addressComboBox.SelectedIndex;

            Properties.Settings.Default.Save();
            DialogResult = MessageBoxResult.OK;
            this.Close();
        }

        /// <summary>
        /// キャンセルボタンを押した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = MessageBoxResult.Cancel;
            Close();
        }

        /// <summary>
        /// 更新ボタンを押した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void refreshButton_Click(object sender, RoutedEventArgs e)
        {

            portList.Items.Clear();
            foreach (var port in SerialPort.GetPortNames())
            {
                portList.Items.Add(port);

                //以前の選択肢があったら選択する
                if (port == Properties.Settings.Default.Port)
                {
                    // The item just added sits at Count - 1, so the saved port is reselected
                    // whenever it is still present.
                    portList.SelectedIndex = portList.Items.Count - 1;
                }
            }
        }

        /// <summary>
        /// ハードウエアマネージャを開く
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void deviceManagerButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("devmgmt.msc");
        }

        /// <summary>
        /// リストの選択状態が変更されたとき
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void portList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (portList.SelectedIndex == -1)
            {
                okButton.IsEnabled = false;
            }
            else
            {
                okButton.IsEnabled = true;
            }
        }

        public string selected_file;

        /// <summary>
        /// ファイル選択ボタンを押した
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void fileButton_Click(object sender, RoutedEventArgs e)
        {
            var dlgOpen = new Microsoft.Win32.OpenFileDialog();
            dlgOpen.Filter = Properties.Resources.MyFileFilter;

            var dlgResult = dlgOpen.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit false (cancel) keeps this
            // window open.
            if (dlgResult == false)
            {
                return;
            }

            // selected_file is set only here; the OK button path leaves it as it was.
            selected_file = dlgOpen.FileName;

            DialogResult = MessageBoxResult.OK;
            this.Close();
        }
        #endregion


    }
}
